/*
 * Stores and reads per-user file-transfer log entries in FileTransLog, opening one connection per
 * call from the context's connection string. WriteLog inserts content stamped with the server time
 * and the current employee. Its static overload uses a caller's open connection and logs insert
 * failures instead of throwing them. GetLogs counts the employee's entries, fetches the newest
 * pageSize*curPage rows, skips to the requested page and wraps each row in FileTransLogInfo.
 * DeleteLog removes entries by ID one statement at a time, and ClearLogBefore deletes entries
 * older than a given number of days.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using oaContext;
using log4net;

namespace FileTrans
{
	/// <summary>
	/// 应用日志逻辑处理类
	/// </summary>
	internal class FileTransLog : IFileTransLog
	{
		private static ILog logger = LogManager.GetLogger(typeof(FileTransLog));
		private const string INSERTSQL = "insert into FileTransLog values(@empid,@empname,@content,GetDate())";
		/// <summary>
		/// The TOP count cannot be a parameter here, so string.Format fills {0} with an int; the
		/// user name stays a bound parameter.
		/// </summary>
		private const string GETSQL = "select top {0} logID,logContent,logTime from FileTransLog where logUserName=@name order by logTime DESC";
		private const string COUNTSQL = "select count(*) as count from FileTransLog where logUserName=@name";
		private const string DELLOGSQL = "delete from FileTransLog where logID=@id";
		/// <summary>
		/// A row is deleted once logTime plus {0} days lies in the past: with 30, a row logged 31
		/// days ago goes and one logged 29 days ago stays.
		/// </summary>
		private const string CLEARLOGSQL = "delete from FileTransLog where DateAdd(day,{0},logTime) < GetDate()";
		private oaContext.IAspxContext _context = null;

		public FileTransLog( oaContext.IAspxContext context )
		{
			_context = context;
		}

		public void ClearLogBefore( int day )
		{
			// A zero or negative day count means no clearing, and the method returns before
			// opening a connection.
			if( day <= 0 )
				return;
			SqlConnection cnn = new SqlConnection( this._context .dbstrEIPDb );
			string sqlstring = null;			
			try
			{
				cnn .Open();

				SqlCommand cmd = null;
				
				sqlstring = string.Format( CLEARLOGSQL , day );
				cmd = new SqlCommand( sqlstring , cnn );
				cmd.ExecuteNonQuery();
			}
			catch( Exception exp )
			{
				throw exp;			
			}
			finally
			{
				cnn .Close();
			}
		}//public void ClearLogBefore( int day )

		public void DeleteLog(int[] ids)
		{
			SqlConnection cnn = new SqlConnection( this._context .dbstrEIPDb );
			try
			{
				cnn.Open();
				
				SqlCommand cmd = null;
				SqlParameter parm = null;
				
				// Each ID gets its own delete, with no transaction, so if one fails the earlier
				// deletes stay done; an empty array deletes nothing.
				foreach( int id in ids )
				{
					cmd = new SqlCommand( DELLOGSQL , cnn );				
					parm = new SqlParameter("@id" , SqlDbType.Int , 4 , ParameterDirection.Input , false , 0 , 4 , "" , DataRowVersion.Default , id );
					cmd.Parameters.Add( parm );
					cmd.ExecuteNonQuery();
				}
			}
			catch( Exception exp )
			{
				throw exp;			
			}
			finally
			{
				cnn .Close();
			}
		}//public void DeleteLog( int[] ids )

		public ArrayList GetLogs(int pageNum, int pageSize, int curPage, ref int nTotalRecord)
		{
			ArrayList results = new ArrayList();
			SqlConnection cnn = new SqlConnection( this._context .dbstrEIPDb );
			string sqlstring = null;			
			try
			{
				cnn.Open();
				// The count runs first on the same connection; GetCountOfLogs closes its reader so
				// that this connection can run the next command.
				nTotalRecord = GetCountOfLogs( cnn );
				// Example: pageSize 10 and curPage 3 fetch the newest 30 rows, the loop skips the
				// first 20, and rows 21 to 30 are returned.
				sqlstring = string.Format( GETSQL , pageSize * curPage );
				SqlCommand cmd = new SqlCommand( sqlstring , cnn );
				SqlParameter parm = new SqlParameter("@name" , SqlDbType.NVarChar , 50 , ParameterDirection.Input , false , 0 , 4 , "" , DataRowVersion.Default , _context.EmployeeID );
				cmd.Parameters.Add( parm );
				SqlDataReader sdr = cmd.ExecuteReader();
				int i = 0;
				while( sdr.Read() )
				{
					++i;
					// curPage is 1-based; page 1 skips nothing, and a page past the end returns an
					// empty list.
					if( i <= ( curPage - 1 ) * pageSize )
						continue;
					FileTransLogInfo info = new FileTransLogInfo();

					// logID is read as decimal and narrowed to int, so the column must come back
					// as a decimal type or the cast throws.
					info._id = decimal.ToInt32( (decimal)sdr[ "logID" ] );
					info._content = (string)sdr[ "logContent" ];
					info._datetime = (DateTime)sdr[ "logTime" ];
			
					results.Add( info );
				}
				// The reader is closed before the finally block closes the connection.
				sdr.Close(); 
			}
			catch( Exception exp )
			{
				throw exp;
			}
			finally
			{
				cnn.Close();
			}

			return results;
		}//public ArrayList GetLogs( int pageNum , int pageSize , int curPage , ref int nTotalRecord )

		private int GetCountOfLogs( SqlConnection con )
		{
			int count;
			SqlCommand cmd = new SqlCommand( COUNTSQL , con );				
			SqlParameter parm = new SqlParameter("@name" , SqlDbType.NVarChar , 50 , ParameterDirection.Input , false , 0 , 4 , "" , DataRowVersion.Default , _context.EmployeeID );
			cmd.Parameters.Add( parm );
			SqlDataReader sdr = cmd.ExecuteReader();
			// count(*) always yields exactly one row, so the result of Read is not checked.
			sdr.Read();
			count = (int)sdr[ "count" ];
			sdr.Close();
			
			return count;
		}

		public void WriteLog(string content)
		{
			SqlConnection cnn = new SqlConnection( this._context .dbstrEIPDb );
			try
			{
				cnn.Open();
				// Passes the context's EmployeeID and calEmployeeName as the author of the entry.
				FileTransLog.WriteLog( cnn , _context.EmployeeID , _context.calEmployeeName , content );					
			}
			catch( Exception exp  )
			{
				throw exp;
			}
			finally
			{
				cnn .Close();
			}
		}//public void WriteLog( string content )

		/// <summary>
		/// The caller owns con, and it must already be open; this method does not close it.
		/// </summary>
		public static void WriteLog( SqlConnection con , string empid , string empName , string content )
		{
			try
			{
				SqlCommand cmd = new SqlCommand( INSERTSQL , con );
				SqlParameter parmEmpID = new SqlParameter("@empid" , SqlDbType.NChar , 50 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , empid );
				SqlParameter parmEmpName = new SqlParameter("@empname" , SqlDbType.NChar , 50 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , empName );
				SqlParameter parmContent = new SqlParameter("@content" , SqlDbType.NChar , 255 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , content );
				cmd.Parameters.Add( parmEmpID );
				cmd.Parameters.Add( parmEmpName );
				cmd.Parameters.Add( parmContent );
				cmd.ExecuteNonQuery();
			}
			catch( Exception exp )
			{
				// The failure is logged with the employee ID and content and then absorbed, so the
				// caller's work goes on.
				string cause = "{0} Write Content:{1}!";
				logger .Error( "Write log Fail! when " + string.Format( cause , empid , content ) );
				logger .Error( exp.Message );
			}
		}//public static void WriteLog( SqlConnection con , string empid , string empName , string content )
	}

	#region FileTransLogInfo
	/// <summary>
	/// 日志信息类
	/// </summary>
	internal class FileTransLogInfo : IFileTransLogInfo
	{
		/// <summary>
		/// Internal so that GetLogs can fill the fields directly, while the interface exposes them
		/// only through getters.
		/// </summary>
		internal int _id;
		internal string _content;
		internal DateTime _datetime;

		public FileTransLogInfo()
		{
			this._content = string.Empty;
			// Placeholder values that GetLogs overwrites from each row.
			this._datetime = DateTime.Now;
		}


		#region IFileTransLogInfo 成员

		/// <summary>
		/// 日志编号
		/// </summary>
		public int ID
		{
			get
			{
				return this._id;
			}
			set
			{
				this._id = value;
			}
		}

		
		/// <summary>
		/// 日志内容
		/// </summary>
		public string Content
		{
			get
			{
				return this._content;
			}
			set
			{
				this._content = value;
			}
		}

		
		/// <summary>
		/// 日志生成日期
		/// </summary>
		public DateTime Datetime
		{
			get
			{
				return this._datetime;
			}
			set
			{
				this._datetime = value;
			}
		}

		#endregion

	}
	#endregion
}
