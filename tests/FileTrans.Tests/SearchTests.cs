/*
 * Checks how an owner's received file sets are searched and paged, through SearchFileSet over the
 * whole inbox and through a folder's GetAllFileSet. Both return ArrayLists of IFileSet, which
 * Titles reduces to titles so that order can be asserted, and ByTitle supplies the sort column.
 * Each call sets the ref total to the full match count rather than the page length. One test moves
 * a row's date back in the database to test the date filters.
 */
using System.Collections;

namespace FileTrans.Tests
{
	[Collection( "stand-in" )]
	public sealed class SearchTests
	{
		private readonly StandIn _db;

		public SearchTests( StandIn db )
		{
			_db = db;
		}

		private static string[] Titles( ArrayList filesets )
		{
			return filesets.Cast<IFileSet>().Select( f => f.Title ).ToArray();
		}

		private static ArrayList ByTitle()
		{
			return new ArrayList { FileSetOrder.Title };
		}

		[Fact]
		public void SearchFileSetPagesTheInboxInTheOrderAsked()
		{
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			string receiver = StandIn.NewEmployee();
			foreach( string title in new[] { "b" , "a" , "c" } )
				StandIn.Send( sender , title , receiver );
			IFileTransOwner owner = _db.Owner( receiver );
			int total = 0;

			// Arguments are sender, page size, page index, total, start date, end date, title,
			// description, folder ID (-1 for any folder), sort columns and direction; null leaves
			// a filter off.
			Assert.Equal( new[] { "a" , "b" , "c" } , Titles( owner.SearchFileSet( null , 10 , 0 , ref total , null , null , null , null , -1 , ByTitle() , OrderAsc.ASC ) ) );
			Assert.Equal( new[] { "c" , "b" } , Titles( owner.SearchFileSet( null , 2 , 0 , ref total , null , null , null , null , -1 , ByTitle() , OrderAsc.DESC ) ) );
			// Page index counts pages, not rows: size 2 at index 1 skips "c" and "b" and returns
			// "a", while total stays 3.
			Assert.Equal( new[] { "a" } , Titles( owner.SearchFileSet( null , 2 , 1 , ref total , null , null , null , null , -1 , ByTitle() , OrderAsc.DESC ) ) );
			Assert.Equal( 3 , total );
		}

		[Fact]
		public void AFolderFilesListsAndOpensItsFileSets()
		{
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			string receiver = StandIn.NewEmployee();
			IFileTransOwner owner = _db.Owner( receiver );
			IFileFolder folder = owner.CreateFolder( "Filed" );
			string[] ids = new[] { "b" , "a" , "c" }.Select( title => StandIn.Send( sender , title , receiver ) ).ToArray();
			foreach( string id in ids )
				folder.AddFileSet( owner.GetFileSetByRecv( id ) );
			// Also sent to a second receiver and never filed; folder 0 must list only this owner's
			// copy, once.
			StandIn.Send( sender , "unfiled" , receiver , StandIn.NewEmployee() );
			int total = 0;

			Assert.Equal( new[] { "c" , "b" } , Titles( folder.GetAllFileSet( 2 , 0 , ref total , ByTitle() , OrderAsc.DESC ) ) );
			Assert.Equal( new[] { "a" } , Titles( folder.GetAllFileSet( 2 , 1 , ref total , ByTitle() , OrderAsc.DESC ) ) );
			Assert.Equal( 3 , total );
			IFileSet opened = folder.GetFileSet( ids[0] );
			Assert.Equal( "b" , opened.Title );
			Assert.Equal( folder.FolderID , opened.FolderID );
			// With the other three added to the folder, folder 0 holds only this set, and total
			// drops to 1.
			Assert.Equal( new[] { "unfiled" } , Titles( owner.GetFolder( 0 ).GetAllFileSet( 10 , 0 , ref total , ByTitle() , OrderAsc.DESC ) ) );
			Assert.Equal( 1 , total );
		}
		[Fact]
		public void SearchFileSetFiltersBySenderDatesTitleDescriptionAndFolder()
		{
			IFileTransOwner ann = _db.Owner( StandIn.NewEmployee() ), bob = _db.Owner( StandIn.NewEmployee() );
			string receiver = StandIn.NewEmployee();
			IFileTransOwner owner = _db.Owner( receiver );
			// Built by hand rather than with Send so that it can carry a description.
			IFileSet fileset = ann.CreateFileSet( "Quarterly figures" );
			fileset.Sender = ann.EmployeeID;
			fileset.Description = "sales by region";
			fileset.AddReceiver( receiver );
			fileset.Insert();
			string old = StandIn.Send( bob , "Old notice" , receiver );
			// Moves only this receiver's row ten days back, before the five-day cut below.
			_db.Age( old , receiver , 10 );
			IFileFolder folder = owner.CreateFolder( "Kept" );
			owner.MoveFileSetToFolder( old , folder );
			string cut = DateTime.Now.AddDays( -5 ).ToString( "yyyy-MM-dd" );
			int total = 0;
			// The sort list is empty; the first assertion expects the newer set first under DESC.
			Func<string , string , string , string , string , int , string[]> search = ( sender , start , end , title , description , folderId ) =>
				Titles( owner.SearchFileSet( sender , 10 , 0 , ref total , start , end , title , description , folderId , new ArrayList() , OrderAsc.DESC ) );

			Assert.Equal( new[] { "Quarterly figures" , "Old notice" } , search( null , null , null , null , null , -1 ) );
			Assert.Equal( new[] { "Old notice" } , search( bob.EmployeeID , null , null , null , null , -1 ) );
			Assert.Equal( new[] { "Quarterly figures" } , search( null , cut , null , null , null , -1 ) );
			Assert.Equal( new[] { "Old notice" } , search( null , null , cut , null , null , -1 ) );
			// Title and description match on part of the text: "figure" finds "Quarterly figures".
			Assert.Equal( new[] { "Quarterly figures" } , search( null , null , null , "figure" , null , -1 ) );
			Assert.Equal( new[] { "Quarterly figures" } , search( null , null , null , null , "region" , -1 ) );
			Assert.Equal( new[] { "Old notice" } , search( null , null , null , null , null , folder.FolderID ) );
			Assert.Equal( 1 , total );
			// Filters combine: Ann sent nothing in the folder, so the result is empty and total is
			// 0.
			Assert.Empty( search( ann.EmployeeID , null , null , null , null , folder.FolderID ) );
			Assert.Equal( 0 , total );
		}
	}
}

