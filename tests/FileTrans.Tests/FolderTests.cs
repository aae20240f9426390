namespace FileTrans.Tests
{
	/// <summary>
	/// Joins the collection whose single StandIn fixture xUnit creates once and passes to the
	/// constructor; tests in one collection do not run in parallel.
	/// </summary>
	[Collection( "stand-in" )]
	public sealed class FolderTests
	{
		private readonly StandIn _db;

		public FolderTests( StandIn db )
		{
			_db = db;
		}

		[Fact]
		public void CreateFolderRefusesANameTheEmployeeAlreadyUses()
		{
			IFileTransOwner owner = _db.Owner( StandIn.NewEmployee() );
			IFileFolder folder = owner.CreateFolder( "Reports" );

			Assert.True( folder.FolderID > 0 );
			Assert.Equal( "Reports" , owner.GetFolder( folder.FolderID ).FolderName );
			// Names are unique per employee: the second create throws, and the list below still
			// holds one folder.
			Assert.Throws<FolderNameExistsException>( () => owner.CreateFolder( "Reports" ) );
			Assert.Single( owner.GetFolderList( _db.Context( owner.EmployeeID ) ) );
			// Another employee may use the same name.
			Assert.True( _db.Owner( StandIn.NewEmployee() ).CreateFolder( "Reports" ).FolderID > folder.FolderID );
		}

		[Fact]
		public void GetFolderOpensOnlyTheEmployeesOwnFoldersAndTheUnclassifiedOne()
		{
			IFileTransOwner owner = _db.Owner( StandIn.NewEmployee() );
			IFileFolder folder = owner.CreateFolder( "Mine" );
			IFileTransOwner other = _db.Owner( StandIn.NewEmployee() );

			IFileFolder opened = owner.GetFolder( folder.FolderID );
			Assert.Equal( "Mine" , opened.FolderName );
			Assert.Equal( owner.EmployeeID , opened.Employee_ID );
			// Another employee gets the same exception as for a missing ID, so folders are not
			// visible across employees; the +100000 assumes no folder ID that high exists yet.
			Assert.Throws<FolderNotExistsException>( () => other.GetFolder( folder.FolderID ) );
			Assert.Throws<FolderNotExistsException>( () => owner.GetFolder( folder.FolderID + 100000 ) );
			// ID 0 opens for an employee with no folders of their own, as a folder with ID 0 and
			// no name.
			IFileFolder unclassified = other.GetFolder( 0 );
			Assert.Equal( 0 , unclassified.FolderID );
			Assert.Null( unclassified.FolderName );
		}

		[Fact]
		public void GetFolderListListsOnlyTheEmployeesFolders()
		{
			IFileTransOwner owner = _db.Owner( StandIn.NewEmployee() );
			owner.CreateFolder( "One" );
			owner.CreateFolder( "Two" );
			_db.Owner( StandIn.NewEmployee() ).CreateFolder( "Three" );

			List<string> names = owner.GetFolderList( _db.Context( owner.EmployeeID ) )
				.Cast<IFileFolder>().Select( f => f.FolderName ).OrderBy( n => n ).ToList();
			Assert.Equal( new[] { "One" , "Two" } , names );
		}

		[Fact]
		public void SaveRenamesAFolderUnlessTheNameIsTaken()
		{
			IFileTransOwner owner = _db.Owner( StandIn.NewEmployee() );
			IFileFolder folder = owner.CreateFolder( "Old" );
			owner.CreateFolder( "Taken" );

			folder.FolderName = "New";
			folder.Save();
			Assert.Equal( "New" , owner.GetFolder( folder.FolderID ).FolderName );

			IFileFolder renamed = owner.GetFolder( folder.FolderID );
			renamed.FolderName = "Taken";
			// Renaming onto a name the employee already uses throws FolderNotExistsException, and
			// the stored name stays "New".
			Assert.Throws<FolderNotExistsException>( () => renamed.Save() );
			Assert.Equal( "New" , owner.GetFolder( folder.FolderID ).FolderName );
		}

		[Fact]
		public void DeleteFolderRemovesAnEmptyFolderAndRefusesOneHoldingFileSets()
		{
			string sender = StandIn.NewEmployee();
			IFileTransOwner owner = _db.Owner( StandIn.NewEmployee() );
			IFileFolder empty = owner.CreateFolder( "Empty" );
			IFileFolder full = owner.CreateFolder( "Full" );
			string id = StandIn.Send( _db.Owner( sender ) , "Kept" , owner.EmployeeID );
			owner.MoveFileSetsToFolder( new[] { id } , full.FolderID );

			owner.DeleteFolder( empty.FolderID );
			Assert.Throws<FolderNotExistsException>( () => owner.GetFolder( empty.FolderID ) );
			// DeleteFolder refuses a folder that still holds a file set and leaves it in place.
			Assert.Throws<FolderExistFilesException>( () => owner.DeleteFolder( full.FolderID ) );
			Assert.Equal( "Full" , owner.GetFolder( full.FolderID ).FolderName );
		}

		[Fact]
		public void DeleteMovesTheFolderFileSetsToTheUnclassifiedFolder()
		{
			IFileTransOwner owner = _db.Owner( StandIn.NewEmployee() );
			IFileFolder folder = owner.CreateFolder( "Going" );
			string id = StandIn.Send( _db.Owner( StandIn.NewEmployee() ) , "Stays" , owner.EmployeeID );
			owner.MoveFileSetsToFolder( new[] { id } , folder.FolderID );

			// Deleting through the folder object succeeds on a non-empty folder and refiles its
			// sets under folder 0.
			folder.Delete();

			Assert.Throws<FolderNotExistsException>( () => owner.GetFolder( folder.FolderID ) );
			Assert.Equal( 0 , owner.GetFileSetByRecv( id ).FolderID );
		}
	}
}
