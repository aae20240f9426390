// Runs the SQL Server stand-in (not SQL Server itself) until it is stopped.
// Settings: the port as the first argument or FILETRANS_SQL_PORT (14330); the PostgreSQL
// connection string as FILETRANS_PG; the schema as FILETRANS_SCHEMA (src/FileTrans.sql, found
// upwards from the working folder).
namespace SqlServerStandIn
{
	public static class Program
	{
		public const string DefaultPostgres = "Host=127.0.0.1;Port=54329;Username=postgres;Database=filetrans";

		public static void Main( string[] args )
		{
			int port = int.Parse( args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable( "FILETRANS_SQL_PORT" ) ?? "14330" );
			TdsServer server = new TdsServer( Environment.GetEnvironmentVariable( "FILETRANS_PG" ) ?? DefaultPostgres );
			server.Start( Environment.GetEnvironmentVariable( "FILETRANS_SCHEMA" ) ?? FindSchema( Directory.GetCurrentDirectory() ) , port );
			Console.WriteLine( "SQL Server stand-in listening on 127.0.0.1," + server.Port );
			Thread.Sleep( Timeout.Infinite );
		}

		/// <summary>
		/// src/FileTrans.sql in the given folder or the nearest one above it.
		/// </summary>
		public static string FindSchema( string folder )
		{
			for( DirectoryInfo dir = new DirectoryInfo( folder ) ; dir != null ; dir = dir.Parent )
			{
				string path = Path.Combine( dir.FullName , "src" , "FileTrans.sql" );
				if( File.Exists( path ) )
					return path;
			}
			throw new FileNotFoundException( "src/FileTrans.sql not found above " + folder );
		}
	}
}
