/*
 * Holds three integer file-transfer settings (attachment count, attachment size limit and a
 * clearing cycle) and stores them as a single row in FileTransConf. GetLogConfig opens a
 * connection, reads the first row into a new instance, and keeps the constructor defaults 3, 6 and
 * 0 when the table is empty. Save replaces the stored row inside one transaction: it deletes every
 * row, then inserts the current values together with the caller's employee ID, so a failure in
 * either step rolls both back.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using log4net;

namespace FileTrans
{
	/// <summary>
	/// 文件传输配置。
	/// </summary>
	internal class FileTransConfig : IFileTransConfig
	{
		private static ILog logger = LogManager.GetLogger(typeof(FileTransConfig));
		/// <summary>
		/// Only one row is read and no order is given, so Save must keep the table at one row by
		/// deleting before it inserts.
		/// </summary>
		private const string SELECTSQL = "select top 1 filePagenum,filelogday,filesize from FileTransConf";
		private const string INSERTSQL = "insert into FileTransConf values(@num,@circle,@empid,@max)";
		private const string DELETESQL = "delete from FileTransConf";
		private int _numofattch;
		private int _maxsize;
		private int _circleofclear;
		private oaContext.IAspxContext _context;

		public FileTransConfig( oaContext.IAspxContext context )
		{
			// These defaults match the fallback in GetLogConfig for an empty table; change both
			// together.
			this._numofattch = 3;
			this._maxsize = 6;
			this._circleofclear = 0;

			this._context = context;
		}//public FileTransConfig( IAspxContext context )

		#region IFileTransConfig 成员

		public int NumOfAttachments
		{
			get
			{
				return this._numofattch;
			}
			set
			{
				this._numofattch = value;
			}
		}//public int NumOfAttachments

		public int MaxSizeOfAttchment
		{
			get
			{
				return this._maxsize;
			}
			set
			{
				this._maxsize = value;
			}
		}//public int MaxSizeOfAttchment

		public int CircleOfClearLog
		{
			get
			{
				return this._circleofclear;
			}
			set
			{
				this._circleofclear = value;
			}
		}//public int CircleOfClearLog

		public void Save()
		{
			SqlConnection cnn = null;
			SqlTransaction trn = null;
			try
			{
				cnn = new SqlConnection( this._context.dbstrEIPDb );
				cnn.Open();
				trn = cnn.BeginTransaction();

				//先删除现有的日志配置
				SqlCommand cmdDelete = new SqlCommand( DELETESQL , cnn , trn );
				cmdDelete.ExecuteNonQuery();

				//插入新的日志配置
				cmdDelete.CommandText = INSERTSQL;
				// Parameters bind by name, so the order of the Add calls need not follow the
				// placeholder order in INSERTSQL.
				SqlParameter parmNum = new SqlParameter("@num" , SqlDbType.Int , 4 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , this._numofattch );
				SqlParameter parmMax = new SqlParameter("@max" , SqlDbType.Int , 4 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , this._maxsize );
				SqlParameter parmCircle = new SqlParameter("@circle" , SqlDbType.Int , 4 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , this._circleofclear );
				SqlParameter parmEmployeeID = new SqlParameter("@empid" , SqlDbType.NVarChar , 50 , ParameterDirection.Input , false , 0 , 0 , "" , DataRowVersion.Default , this._context.EmployeeID );
				cmdDelete.Parameters.Add( parmNum );
				cmdDelete.Parameters.Add( parmMax );
				cmdDelete.Parameters.Add( parmCircle );
				cmdDelete.Parameters.Add( parmEmployeeID );
				cmdDelete.ExecuteNonQuery();
				trn.Commit();
			}
			catch( Exception exp )
			{
				// trn is still null if Open or BeginTransaction failed, and then there is nothing
				// to roll back.
				if( null != trn )
					trn.Rollback();
				logger .Error( exp.Message );
				// The error is logged and then rethrown, so callers still see the failure.
				throw exp;
			}
			finally
			{
				if( null != cnn )
					cnn.Close();
			}
		}//public void Save()

		#endregion

		/// <summary>
		/// Factory used by FileTransOwner; it always returns a FileTransConfig, loaded from the
		/// table or left at the defaults.
		/// </summary>
		public static IFileTransConfig GetLogConfig( oaContext.IAspxContext context )
		{
			SqlConnection cnn = null;
			FileTransConfig config = new FileTransConfig( context );
			try
			{
				cnn = new SqlConnection( context .dbstrEIPDb );
				cnn .Open();
				
				SqlCommand cmd = new SqlCommand( SELECTSQL , cnn );
				SqlDataReader sdr = cmd .ExecuteReader();
				if( sdr .Read() )
				{
					// The direct int casts require integer, non-NULL columns; any other value
					// throws, and that error is logged and rethrown.
					config._numofattch = (int)sdr[ "filePagenum" ];
					config._circleofclear = (int)sdr[ "filelogday" ];
					config._maxsize = (int)sdr[ "filesize" ];
				}
				else
				{
					// Read returned false, meaning the table holds no row, so the constructor
					// defaults are restated.
					config._numofattch = 3;
					config._circleofclear = 0;
					config._maxsize = 6;
				}
			}
			catch( Exception exp )
			{
				logger .Error( exp .Message );
				throw exp;
			}
			finally
			{
				if( null != cnn )
					cnn.Close();
			}

			return config;
		}
	}

}
