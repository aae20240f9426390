using FileTrans;
using oaContext;
using SqlServerStandIn;

namespace FileTrans.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in in-process on a free loopback port, once for all tests, and
	/// hands out owners for new employees, so that the tests share no rows.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		private readonly TdsServer _server;

		public StandIn()
		{
			_server = new TdsServer( Environment.GetEnvironmentVariable( "FILETRANS_PG" ) ?? SqlServerStandIn.Program.DefaultPostgres );
			_server.Start( SqlServerStandIn.Program.FindSchema( AppContext.BaseDirectory ) , 0 );
			FileStore = Directory.CreateTempSubdirectory( "filetrans" ).FullName;
		}

		public string ConnectionString
		{
			get { return "Server=127.0.0.1," + _server.Port + ";User Id=sa;Password=x;Encrypt=false"; }
		}

		public string FileStore { get; }

		public static string NewEmployee()
		{
			return "e" + Guid.NewGuid().ToString( "N" ).Substring( 0 , 12 );
		}

		public IAspxContext Context( string employee )
		{
			return new Employee( ConnectionString , employee , FileStore );
		}

		public IFileTransOwner Owner( string employee )
		{
			return FileTransService.GetFileTransOwner( Context( employee ) );
		}

		/// <summary>
		/// Sends a new file set from the sender to the receivers and returns its id.
		/// </summary>
		public static string Send( IFileTransOwner sender , string title , params string[] receivers )
		{
			IFileSet fileset = sender.CreateFileSet( title );
			fileset.Sender = sender.EmployeeID;
			foreach( string receiver in receivers )
				fileset.AddReceiver( receiver );
			fileset.Insert();
			return fileset.ID.ToString();
		}

		public void Dispose()
		{
			_server.Dispose();
		}

		private sealed class Employee : IAspxContext
		{
			public Employee( string connection , string id , string store )
			{
				dbstrEIPDb = connection;
				EmployeeID = id;
				calEmployeeName = "Name of " + id;
				ntfsFileSavePath = store;
			}

			public string dbstrEIPDb { get; }
			public string EmployeeID { get; }
			public string calEmployeeName { get; }
			public string ntfsFileSavePath { get; }
		}
	}

	[CollectionDefinition( "stand-in" )]
	public sealed class StandInCollection : ICollectionFixture<StandIn>
	{
	}
}
