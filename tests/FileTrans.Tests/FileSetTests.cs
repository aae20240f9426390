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

			owner.MoveFileSetToFolder( one , a.FolderID );
			owner.MoveFileSetToFolder( two , b );
			owner.MoveFileSetsToFolder( new[] { two , three } , a.FolderID );
			_db.Owner( second ).MoveFileSetToFolder( two , 99 );

			Assert.Equal( new[] { a.FolderID , a.FolderID , a.FolderID } , new[] { one , two , three }.Select( id => owner.GetFileSetByRecv( id ).FolderID ) );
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
			config.CircleOfClearLog = 5;
			config.Save();

			owner.ClearFileSetBefore();

			Assert.Null( owner.GetFileSetByRecv( old ).Title );
			Assert.Equal( "Fresh" , owner.GetFileSetByRecv( fresh ).Title );
			Assert.Equal( "Old" , _db.Owner( second ).GetFileSetByRecv( old ).Title );
		}
	}
}
