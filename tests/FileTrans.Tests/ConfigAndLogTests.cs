using System.Collections;
using System.Data.SqlClient;

namespace FileTrans.Tests
{
	[Collection( "stand-in" )]
	public sealed class ConfigAndLogTests
	{
		private readonly StandIn _db;

		public ConfigAndLogTests( StandIn db )
		{
			_db = db;
		}

		[Fact]
		public void TheConfigurationHasDefaultsUntilSaved()
		{
			// With no saved row the owner reports the defaults 3, 6 and 0.
			_db.Execute( "delete from FileTransConf" );
			IFileTransConfig config = _db.Owner( StandIn.NewEmployee() ).GetFileTransConfig();
			Assert.Equal( new[] { 3 , 6 , 0 } , new[] { config.NumOfAttachments , config.MaxSizeOfAttchment , config.CircleOfClearLog } );

			config.NumOfAttachments = 5;
			config.MaxSizeOfAttchment = 10;
			config.CircleOfClearLog = 30;
			config.Save();
			// A second Save must succeed and leave the same values.
			config.Save();

			IFileTransConfig saved = _db.Owner( StandIn.NewEmployee() ).GetFileTransConfig();
			Assert.Equal( new[] { 5 , 10 , 30 } , new[] { saved.NumOfAttachments , saved.MaxSizeOfAttchment , saved.CircleOfClearLog } );
		}

		private static string[] Contents( ArrayList logs )
		{
			return logs.Cast<IFileTransLogInfo>().Select( l => l.Content ).ToArray();
		}

		[Fact]
		public void TheLogKeepsPagesOfTheEmployeesOwnEntriesNewestFirst()
		{
			string employee = StandIn.NewEmployee();
			IFileTransLog log = _db.Owner( employee ).GetFileTransLog();
			foreach( string content in new[] { "one" , "two" , "three" } )
				log.WriteLog( content );
			_db.Owner( StandIn.NewEmployee() ).GetFileTransLog().WriteLog( "someone else" );
			int total = 0;

			// Pages of two: page 1 holds the newest two, page 2 the oldest, and total counts only
			// this employee's three entries, not the other employee's.
			Assert.Equal( new[] { "three" , "two" } , Contents( log.GetLogs( 0 , 2 , 1 , ref total ) ) );
			Assert.Equal( 3 , total );
			ArrayList last = log.GetLogs( 0 , 2 , 2 , ref total );
			Assert.Equal( new[] { "one" } , Contents( last ) );

			log.DeleteLog( new[] { ( (IFileTransLogInfo)last[0] ).ID } );
			Assert.Equal( new[] { "three" , "two" } , Contents( log.GetLogs( 0 , 10 , 1 , ref total ) ) );
			Assert.Equal( 2 , total );
		}

		[Fact]
		public void ClearLogBeforeRemovesEntriesOlderThanTheDayCount()
		{
			string employee = StandIn.NewEmployee();
			IFileTransLog log = _db.Owner( employee ).GetFileTransLog();
			log.WriteLog( "old" );
			log.WriteLog( "new" );
			_db.Execute( "update FileTransLog set logTime = DateAdd(day,-10,logTime) where logUserName = @name and logContent = 'old'" ,
				new SqlParameter( "@name" , employee ) );
			int total = 0;

			// A day count of 0 keeps both entries; 5 removes the one aged ten days and keeps
			// today's.
			log.ClearLogBefore( 0 );
			Assert.Equal( 2 , log.GetLogs( 0 , 10 , 1 , ref total ).Count );
			log.ClearLogBefore( 5 );
			Assert.Equal( new[] { "new" } , Contents( log.GetLogs( 0 , 10 , 1 , ref total ) ) );
		}
	}
}
