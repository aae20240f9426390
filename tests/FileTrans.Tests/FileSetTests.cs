using System.Collections;

namespace FileTrans.Tests
{
	[Collection( "stand-in" )]
	public sealed class FileSetTests
	{
		private readonly StandIn _db;

		public FileSetTests( StandIn db )
		{
			_db = db;
		}

		[Fact]
		public void InsertSendsOneRowPerReceiverUnderOneTransmissionAndOnlyOnce()
		{
			string first = StandIn.NewEmployee(), second = StandIn.NewEmployee();
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			IFileSet fileset = sender.CreateFileSet( "Minutes" );
			fileset.Sender = sender.EmployeeID;
			fileset.Description = "Monday's meeting";
			fileset.AddReceiver( first );
			fileset.AddReceiver( second );
			fileset.AddAttachment( "minutes.doc" , "Minutes" , "2026" );
			fileset.AddAttachment( "agenda.doc" , "Agenda" , "2026" );
			fileset.Insert();

			foreach( string receiver in new[] { first , second } )
			{
				IFileSet received = _db.Owner( receiver ).GetFileSetByRecv( fileset.ID.ToString() );
				Assert.Equal( "Monday's meeting" , received.Description );
				// Both receivers' rows share transmission 1 and list both receivers.
				Assert.Equal( 1 , received.FileTransID );
				Assert.Equal( 2 , received.Receivers.Count );
			}
			Assert.Equal( 2 , sender.GetAttachments( fileset.ID ).Count );
			// A second Insert of the same set throws FileSetExistException and adds no
			// attachments.
			Assert.Throws<FileSetExistException>( () => fileset.Insert() );
			Assert.Equal( 2 , sender.GetAttachments( fileset.ID ).Count );
		}

		[Fact]
		public void AReceiverOpensAFileSetAndSeesWhoReceivedIt()
		{
			string first = StandIn.NewEmployee(), second = StandIn.NewEmployee();
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			string id = StandIn.Send( sender , "Plan" , first , second );
			IFileTransOwner receiver = _db.Owner( first );

			foreach( IFileSet fileset in new[] { receiver.GetFileSetByRecv( id ) , receiver.GetFileSet( id ) } )
			{
				Assert.Equal( "Plan" , fileset.Title );
				Assert.Equal( sender.EmployeeID , fileset.Sender );
				Assert.Equal( 1 , fileset.FileTransID );
				// Sorting on r == second puts first before second, since false orders before true,
				// so the check doesn't depend on stored receiver order.
				Assert.Equal( new[] { first , second } , fileset.Receivers.Cast<string>().OrderBy( r => r == second ) );
			}
		}

		[Fact]
		public void MovesTakeOnlyTheEmployeesOwnCopies()
		{
			string first = StandIn.NewEmployee(), second = StandIn.NewEmployee();
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			string one = StandIn.Send( sender , "One" , first , second ), two = StandIn.Send( sender , "Two" , first ), three = StandIn.Send( sender , "Three" , first );
			IFileTransOwner owner = _db.Owner( first );
			IFileFolder a = owner.CreateFolder( "A" ), b = owner.CreateFolder( "B" );

			// Folders can be given by ID or as the folder itself.
			owner.MoveFileSetToFolder( one , a.FolderID );
			owner.MoveFileSetToFolder( two , b );
			owner.MoveFileSetsToFolder( new[] { two , three } , a.FolderID );
			// The second employee received only One, so moving Two to folder 99 must change
			// nothing.
			_db.Owner( second ).MoveFileSetToFolder( two , 99 );

			// Two went to B and then back to A through the batch move.
			Assert.Equal( new[] { a.FolderID , a.FolderID , a.FolderID } , new[] { one , two , three }.Select( id => owner.GetFileSetByRecv( id ).FolderID ) );
			// The first employee's moves leave the second's copy of One unfiled, in folder 0.
			Assert.Equal( 0 , _db.Owner( second ).GetFileSetByRecv( one ).FolderID );
			owner.MoveFileSetToFolder( three , b );
			Assert.Equal( b.FolderID , owner.GetFileSetByRecv( three ).FolderID );
		}

		[Fact]
		public void ClearFileSetBeforeRemovesTheEmployeesCopiesOlderThanThePurgePeriod()
		{
			string first = StandIn.NewEmployee(), second = StandIn.NewEmployee();
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			string old = StandIn.Send( sender , "Old" , first , second ), fresh = StandIn.Send( sender , "Fresh" , first );
			_db.Age( old , first , 10 );
			_db.Age( old , second , 10 );
			_db.Age( fresh , first , 4 );
			IFileTransOwner owner = _db.Owner( first );
			IFileTransConfig config = owner.GetFileTransConfig();
			config.CircleOfClearLog = 0;
			config.Save();
			// With a purge period of 0 nothing is removed, not even the ten-day-old copy.
			owner.ClearFileSetBefore();
			Assert.Equal( "Old" , owner.GetFileSetByRecv( old ).Title );

			config.CircleOfClearLog = 5;
			config.Save();
			// With 5 days only the first employee's ten-day-old copy goes; the four-day-old Fresh
			// and the second employee's copy of Old stay.
			owner.ClearFileSetBefore();

			// A removed copy still comes back as a file set, with a null Title.
			Assert.Null( owner.GetFileSetByRecv( old ).Title );
			Assert.Equal( "Fresh" , owner.GetFileSetByRecv( fresh ).Title );
			Assert.Equal( "Old" , _db.Owner( second ).GetFileSetByRecv( old ).Title );
		}

		[Fact]
		public void SaveMarksOnlyTheEmployeesCopyAndNeedsOne()
		{
			string first = StandIn.NewEmployee(), second = StandIn.NewEmployee();
			string id = StandIn.Send( _db.Owner( StandIn.NewEmployee() ) , "Read me" , first , second );
			IFileTransOwner owner = _db.Owner( first );
			IFileFolder folder = owner.CreateFolder( "Done" );

			IFileSet fileset = owner.GetFileSetByRecv( id );
			fileset.New = true;
			fileset.Response = true;
			fileset.SetFolder( folder.FolderID );
			fileset.Save();

			IFileSet saved = owner.GetFileSetByRecv( id ), other = _db.Owner( second ).GetFileSetByRecv( id );
			Assert.Equal( new object[] { true , true , folder.FolderID } , new object[] { saved.New , saved.Response , saved.FolderID } );
			// The second receiver's copy keeps its defaults: not new, no response, folder 0.
			Assert.Equal( new object[] { false , false , 0 } , new object[] { other.New , other.Response , other.FolderID } );
			IFileTransOwner outsider = _db.Owner( StandIn.NewEmployee() );
			Assert.Throws<FileSetNotExistException>( () => outsider.GetFileSetByRecv( id ).Save() );
			Assert.Throws<FileSetNotExistException>( () => outsider.DeleteFileSet( id ) );
		}

		[Fact]
		public void TransmitGivesNewReceiversACopyAndUpdatesHolders()
		{
			string first = StandIn.NewEmployee(), holder = StandIn.NewEmployee(), newcomer = StandIn.NewEmployee();
			string id = StandIn.Send( _db.Owner( StandIn.NewEmployee() ) , "Pass on" , first , holder );
			IFileSet held = _db.Owner( holder ).GetFileSetByRecv( id );
			held.New = true;
			held.Save();

			// Transmit sends to a newcomer and to a holder that already has a copy, and reports
			// true.
			Assert.True( _db.Owner( first ).GetFileSetByRecv( id ).Transmit( new ArrayList { newcomer , holder } ) );

			IFileSet forwarded = _db.Owner( newcomer ).GetFileSetByRecv( id );
			Assert.Equal( "Pass on" , forwarded.Title );
			// The newcomer's copy starts transmission 2 and lists only the newcomer, not the
			// earlier receivers.
			Assert.Equal( 2 , forwarded.FileTransID );
			Assert.Equal( new[] { newcomer } , forwarded.Receivers.Cast<string>() );
			// The holder gets no second copy, as the search total of 1 shows, but its New flag is
			// cleared.
			Assert.False( _db.Owner( holder ).GetFileSetByRecv( id ).New );
			int total = 0;
			_db.Owner( holder ).SearchFileSet( null , 10 , 0 , ref total , null , null , null , null , -1 , new ArrayList() , OrderAsc.DESC );
			Assert.Equal( 1 , total );
		}

		[Fact]
		public void GetAttachmentsListsTheFileSetsAttachments()
		{
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			IFileSet fileset = sender.CreateFileSet( "With files" );
			fileset.Sender = sender.EmployeeID;
			fileset.AddReceiver( StandIn.NewEmployee() );
			Guid file = fileset.AddAttachment( "budget.xls" , "Budget" , "2026/12" );
			fileset.Insert();

			IFileAttachment attachment = Assert.IsAssignableFrom<IFileAttachment>( Assert.Single( sender.GetAttachments( fileset.ID ) ) );
			Assert.Equal( new object[] { file , "budget.xls" , "Budget" , "2026/12" } ,
				new object[] { attachment.FileID , attachment.FileName , attachment.FileTitle , attachment.FilePath } );
			// An unknown ID gives an empty list, not an error.
			Assert.Empty( sender.GetAttachments( Guid.NewGuid() ) );
		}

		[Fact]
		public void DeleteFileSetRemovesTheAttachmentsWithTheLastCopy()
		{
			string first = StandIn.NewEmployee(), second = StandIn.NewEmployee();
			IFileTransOwner sender = _db.Owner( StandIn.NewEmployee() );
			IFileSet fileset = sender.CreateFileSet( "Shared" );
			fileset.Sender = sender.EmployeeID;
			fileset.AddReceiver( first );
			fileset.AddReceiver( second );
			Guid file = fileset.AddAttachment( "plan.pdf" , "Plan" , "shared" );
			fileset.Insert();
			string id = fileset.ID.ToString();
			// The path FileAttachment builds from ntfsFileSavePath, with its backslashes as written.
			string stored = _db.FileStore + @"\FileTrans\_newfiles\shared\" + file;
			File.WriteAllText( stored , "plan" );

			// Deleting the first copy leaves the attachment row and its stored file in place.
			_db.Owner( first ).DeleteFileSet( id );
			Assert.Null( _db.Owner( first ).GetFileSetByRecv( id ).Title );
			Assert.Single( sender.GetAttachments( fileset.ID ) );
			Assert.True( File.Exists( stored ) );

			// Deleting the last copy removes both.
			_db.Owner( second ).DeleteFileSet( id );
			Assert.Null( _db.Owner( second ).GetFileSetByRecv( id ).Title );
			Assert.Empty( sender.GetAttachments( fileset.ID ) );
			Assert.False( File.Exists( stored ) );
		}
	}
}
