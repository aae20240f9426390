/*
 * Runs one round trip through FileTrans from the command line. The sender's owner creates a file
 * set with the given title, adds every argument after the title and sender as a receiver, adds one
 * attachment and inserts the set. The first receiver's owner then lists its inbox, opens the new
 * set by ID and lists its attachments. It files the set in a new folder, then writes a log entry
 * and reads it back. Each owner comes from FileTransService given an Employee context.
 */
using System;
using System.Collections;
using System.IO;
using FileTrans;
using oaContext;

namespace FileTransExample
{
	/// <summary>
	/// The context the web application hands in for a signed-in employee.
	/// </summary>
	internal class Employee : IAspxContext
	{
		private string _id;

		public Employee( string id )
		{
			_id = id;
		}

		public string dbstrEIPDb
		{
			get { return "Server=127.0.0.1," + ( Environment.GetEnvironmentVariable( "FILETRANS_SQL_PORT" ) ?? "14330" ) + ";User Id=sa;Password=x;Encrypt=false"; }
		}

		public string EmployeeID
		{
			get { return _id; }
		}

		public string calEmployeeName
		{
			get { return "Employee " + _id; }
		}

		public string ntfsFileSavePath
		{
			// Attachments are rooted in a fixed subfolder of the temp folder.
			get { return Path.Combine( Path.GetTempPath() , "filetrans-example" ); }
		}
	}

	/// <summary>
	/// Sends a file set from the first employee to the others, then works through it as the first
	/// receiver. Usage: TITLE SENDER RECEIVER [RECEIVER ...]
	/// </summary>
	internal class Program
	{
		private static int Main( string[] args )
		{
			// Title, sender and at least one receiver are required; exit code 2 marks a usage
			// error, 0 a full run.
			if( args.Length < 3 )
			{
				Console.Error.WriteLine( "usage: TITLE SENDER RECEIVER [RECEIVER ...]" );
				return 2;
			}
			IFileTransOwner sender = FileTransService.GetFileTransOwner( new Employee( args[1] ) );
			IFileSet fileset = sender.CreateFileSet( args[0] );
			fileset.Sender = sender.EmployeeID;
			fileset.Description = "Sent by the example";
			for( int i = 2 ; i < args.Length ; i++ )
				fileset.AddReceiver( args[i] );
			// The attachment reuses the file set's title as its own title; the returned ID is only
			// printed.
			Guid attachment = fileset.AddAttachment( "report.txt" , args[0] , "example" );
			fileset.Insert();
			Console.WriteLine( "Insert: file set {0}, attachment {1}" , fileset.ID , attachment );

			Employee context = new Employee( args[2] );
			IFileTransOwner receiver = FileTransService.GetFileTransOwner( context );
			int total = 0;
			ArrayList inbox = receiver.SearchFileSet( null , 5 , 0 , ref total , null , null , null , null , -1 , new ArrayList() , OrderAsc.DESC );
			Console.WriteLine( "SearchFileSet: {0} in the inbox of {1}, newest first:" , total , receiver.EmployeeID );
			foreach( IFileSet item in inbox )
				Console.WriteLine( "  {0:yyyy-MM-dd HH:mm:ss} {1} from {2}" , item.Time , item.Title , item.Sender );

			IFileSet received = receiver.GetFileSetByRecv( fileset.ID.ToString() );
			Console.WriteLine( "GetFileSetByRecv: {0} ({1}) from {2}, transmission {3}" , received.Title , received.Description , received.Sender , received.FileTransID );
			Console.WriteLine( "Receivers: {0}" , string.Join( ", " , (string[])received.Receivers.ToArray( typeof( string ) ) ) );
			foreach( IFileAttachment file in receiver.GetAttachments( received.ID ) )
				Console.WriteLine( "GetAttachments: {0} ({1}) in {2}" , file.FileName , file.FileTitle , file.FilePath );

			// The folder name is tied to this run's file set through the first eight characters of
			// its ID.
			IFileFolder folder = receiver.CreateFolder( "Filed " + fileset.ID.ToString().Substring( 0 , 8 ) );
			folder.AddFileSet( received );
			ArrayList filed = folder.GetAllFileSet( 5 , 0 , ref total , new ArrayList() , OrderAsc.DESC );
			Console.WriteLine( "GetAllFileSet: {0} in folder {1} ({2}):" , total , folder.FolderID , folder.FolderName );
			foreach( IFileSet item in filed )
				Console.WriteLine( "  {0} from {1}" , item.Title , item.Sender );

			IFileTransLog log = receiver.GetFileTransLog();
			log.WriteLog( "Filed " + received.Title + " in " + folder.FolderName );
			// As the log tests show, the second argument is the page size and the third a page
			// number counting from 1, so this reads the five newest entries; total is overwritten
			// here as by each paged call before.
			ArrayList logs = log.GetLogs( 0 , 5 , 1 , ref total );
			Console.WriteLine( "GetLogs: {0} entries of {1}, newest first:" , total , receiver.EmployeeID );
			foreach( IFileTransLogInfo entry in logs )
				Console.WriteLine( "  {0} {1:yyyy-MM-dd HH:mm:ss} {2}" , entry.ID , entry.Datetime , entry.Content );
			return 0;
		}
	}
}
