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

			Assert.Equal( new[] { "a" , "b" , "c" } , Titles( owner.SearchFileSet( null , 10 , 0 , ref total , null , null , null , null , -1 , ByTitle() , OrderAsc.ASC ) ) );
			Assert.Equal( new[] { "c" , "b" } , Titles( owner.SearchFileSet( null , 2 , 0 , ref total , null , null , null , null , -1 , ByTitle() , OrderAsc.DESC ) ) );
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
			StandIn.Send( sender , "unfiled" , receiver );
			int total = 0;

			Assert.Equal( new[] { "c" , "b" } , Titles( folder.GetAllFileSet( 2 , 0 , ref total , ByTitle() , OrderAsc.DESC ) ) );
			Assert.Equal( new[] { "a" } , Titles( folder.GetAllFileSet( 2 , 1 , ref total , ByTitle() , OrderAsc.DESC ) ) );
			Assert.Equal( 3 , total );
			IFileSet opened = folder.GetFileSet( ids[0] );
			Assert.Equal( "b" , opened.Title );
			Assert.Equal( folder.FolderID , opened.FolderID );
		}
	}
}
