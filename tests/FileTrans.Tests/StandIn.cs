using System.Data.SqlClient;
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

		/// <summary>
		/// Runs the test's own statement, for what no job does: ageing rows, clearing a table.
		/// </summary>
		public void Execute( string sql , params SqlParameter[] parameters )
		{
			using( SqlConnection connection = new SqlConnection( ConnectionString ) )
			{
				connection.Open();
				SqlCommand command = new SqlCommand( sql , connection );
				command.Parameters.AddRange( parameters );
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Moves the receiver's copy of a file set the given number of days into the past.
		/// </summary>
		public void Age( string fileset , string receiver , int days )
		{
			Execute( "update FileTransSet set FileSetDate = DateAdd(day,@days,FileSetDate) where FileSetID = @id and cReceiverID = @receiver" ,
				new SqlParameter( "@days" , -days ) , new SqlParameter( "@id" , new Guid( fileset ) ) , new SqlParameter( "@receiver" , receiver ) );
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
