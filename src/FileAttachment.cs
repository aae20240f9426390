/*
 * Keeps one attachment record of the FileTransAttachment table together with its stored file,
 * bound to a file set. A new object gets a fresh id and is written by the internal Save; stored
 * objects are rebuilt in bulk by GetFileAttachments. The internal Save and Delete run on a
 * connection and transaction owned by the caller. Both first call FindGetAttachment, which looks
 * the row up by attachment id and file set id and reloads name, title and path from it. Save then
 * inserts only when no row was found, and Delete removes row and file only when one was.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace FileTrans
{
	public class FileAttachment : IFileAttachment
	{
		/// <summary>
		/// Columns are read by name below, so their order in this select does not matter.
		/// </summary>
		private const string GETBYFILESETSQL = "select fileID,fileName,fileTitle,filepath,FileSetID from FileTransAttachment where FileSetID = @filesetid";

		private const string FINDSQL ="select fileName,fileTitle,filepath,FileSetID from FileTransAttachment where fileID = @id and FileSetID = @filesetid";
		/// <summary>
		/// With no column list, the table's columns must be in this order: id, name, title,
		/// insertion time from the server clock, path, file set id.
		/// </summary>
		private const string INSERTSQL="insert into FileTransAttachment values (@id,@name,@desc,GetDate(),@path,@filesetid)";
		private const string DELETESQL="delete from FileTransAttachment where fileID = @id";
	
		private oaContext.IAspxContext _context;
		private IFileSet _fileset;
		/// <summary>
		/// Guid.Empty on objects from the private constructor until GetFileAttachments sets the
		/// stored id.
		/// </summary>
		private Guid _guid;
		private string _name;
		private string _title;
		private string _path;

		/// <summary>
		/// The new Guid is known before anything is saved and later names both the row and the file
		/// on disk.
		/// </summary>
		public FileAttachment(oaContext.IAspxContext context,IFileSet fileset)
		{
			_context  = context;
			_fileset = fileset;
			_guid = Guid.NewGuid();
		}
		/// <summary>
		/// Used only by GetFileAttachments, which fills the fields from a row right after
		/// construction.
		/// </summary>
		private FileAttachment(oaContext.IAspxContext context)
		{
			_context  = context;
			_fileset = null;
			_guid = Guid.Empty;
		}

		#region IFileAttachment 成員
		public Guid FileID
		{
			get
			{
				return _guid;
			}
		}

		public string FileName
		{
			get
			{
				return _name ;
			}
			set
			{
				_name = value;
			}
		}

		public string FileTitle
		{
			get
			{
				return _title;
			}
			set
			{
				_title = value;
			}
		}

		public string FilePath
		{
			get
			{
				return _path;
			}
			set
			{
				_path = value;
			}
		}

		public IFileSet FileSet
		{
			get
			{
				return _fileset;
			}//get
		}

		public void Save()
		{
		}

		public void Delete()
		{
		}


		/// <summary>
		/// 由FileSet調用刪除附件，找不到記錄時拋出FileAttachmentNotExistsException，必須由FileSet控制
		/// </summary>
		/// <param name="con"></param>
		/// <param name="trans"></param>
		internal void Delete(SqlConnection con,SqlTransaction trans)
		{
			// The lookup also refreshes FilePath from the stored row, so the disk path below uses
			// the saved value, not any unsaved change.
			if (this.FindGetAttachment(con,trans))
			{
				// The file is named by the attachment id, not by FileName: with save path D:\store
				// and FilePath a1 it is D:\store\FileTrans\_newfiles\a1\ followed by the Guid.
				string filename = _context.ntfsFileSavePath+@"\FileTrans\_newfiles\"+FilePath+@"\"+this.FileID;
				// The row is removed before the file. If the delete command fails, the file is
				// still there for the row that the caller's transaction restores.
				SqlCommand comm = new SqlCommand(DELETESQL,con,trans);
				SqlParameter p1 = new SqlParameter("@id",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_guid);
				comm.Parameters.Add(p1);
				comm.ExecuteNonQuery();
				// File.Delete does not throw when the file is missing from an existing directory.
				File.Delete(filename);
			}
			else
			{
				// A row with this id but in another file set counts as missing.
				throw new FileAttachmentNotExistsException();
			}
		}

		/// <summary>
		///由FileSet調用保存附件。
        /// </summary>
		/// <param name="con"></param>
		/// <param name="trans"></param>
		internal void Save(SqlConnection con,SqlTransaction trans)
		{
			try
			{
				// When the row exists nothing is written, and the lookup has already replaced the
				// in-memory name, title and path with the stored values.
				if (this.FindGetAttachment(con,trans))
				{
					return;
				}
				SqlCommand comm = new SqlCommand(INSERTSQL,con,trans);
				SqlParameter p1 = new SqlParameter("@id",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_guid);
				SqlParameter p2 = new SqlParameter("@name",SqlDbType.NVarChar,255,ParameterDirection.Input,
					false,0,4,"",DataRowVersion.Default,_name);
				SqlParameter p3 = new SqlParameter("@desc",SqlDbType.NVarChar,255,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_title);
				SqlParameter p4 = new SqlParameter("@path",SqlDbType.NVarChar,255,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_path);
				SqlParameter p5 = new SqlParameter("@filesetid",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_fileset.ID);
				comm.Parameters.Add(p1);
				comm.Parameters.Add(p2);
				comm.Parameters.Add(p3);
				comm.Parameters.Add(p4);
				comm.Parameters.Add(p5);
				comm.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
			}
		}

		/// <summary>
		/// 用傳入的con查找附件
		/// </summary>
		/// <param name="con"></param>
		/// <returns></returns>
		private bool FindGetAttachment(SqlConnection con)
		{
			SqlCommand comm = new SqlCommand(FINDSQL,con);
			return InternalFindGetAttachment(comm);
		}
		/// <summary>
		/// 必須與調用者同一個con，其他同FindGetAttachment(SqlConnection con)一樣
		/// </summary>
		/// <param name="con"></param>
		/// <param name="trans"></param>
		/// <returns></returns>
		private bool FindGetAttachment(SqlConnection con,SqlTransaction trans)
		{
			// SqlClient rejects a command on a connection with a pending local transaction unless
			// the command carries that transaction.
			SqlCommand comm = new SqlCommand(FINDSQL,con,trans);
			return InternalFindGetAttachment(comm);
		}

		/// <summary>
		/// Adds both parameters to the command it is given, so each command serves one lookup;
		/// returns true and loads the fields when a row matches.
		/// </summary>
		private bool InternalFindGetAttachment(SqlCommand sqlCommand)
		{
			SqlDataReader reader = null;
			try
			{
				SqlParameter p1 = new SqlParameter("@id",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_guid);
				SqlParameter p2 = new SqlParameter("@filesetid",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_fileset.ID);

				sqlCommand.Parameters.Add(p1);
				sqlCommand.Parameters.Add(p2);

				reader = sqlCommand.ExecuteReader();
				if (reader.Read())
				{
					// These casts throw InvalidCastException when a column holds DBNull.
					_name = (string)reader["fileName"];
					_title = (string)reader["fileTitle"];
					_path = (string)reader["filepath"];
					return true;
				}
				else
				{

					return false;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				// Closing the reader frees the connection, which without MARS serves one open
				// reader at a time, for the insert or delete the caller runs next on it.
				if (null != reader) reader.Close();
			}
		}

		/// <summary>
		/// Opens its own connection outside any transaction and returns one FileAttachment per row,
		/// or an empty list; every object shares the given file set.
		/// </summary>
		internal static ArrayList GetFileAttachments(oaContext.IAspxContext context,IFileSet fileset)
		{
			ArrayList fas = new ArrayList();

			SqlConnection con = null;
			SqlDataReader reader = null;
			try
			{
				con = new SqlConnection(context.dbstrEIPDb);
				con.Open();
				SqlCommand comm = new SqlCommand(GETBYFILESETSQL,con);
				SqlParameter p1 = new SqlParameter("@filesetid",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,fileset.ID);

				comm.Parameters.Add(p1);
				reader = comm.ExecuteReader();
				while (reader.Read())
				{
					FileAttachment fa = new FileAttachment(context);
					fa._guid = (Guid)reader["fileID"];
					fa._name = (string)reader["fileName"];
					fa._title = (string)reader["fileTitle"];
					fa._path = (string)reader["filepath"];
					fa._fileset = fileset;
					fas.Add(fa);
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
			return fas;
		}

		/// <summary>
		/// The objects built here keep FileSet null, while FindGetAttachment and Save read
		/// FileSet.ID.
		/// </summary>
		internal static ArrayList GetFileAttachments(oaContext.IAspxContext context,Guid filesetID)
		{
			ArrayList fas = new ArrayList();

			SqlConnection con = null;
			SqlDataReader reader = null;
			try
			{
				con = new SqlConnection(context.dbstrEIPDb);

				con.Open();
				SqlCommand comm = new SqlCommand(GETBYFILESETSQL,con);
				SqlParameter p1 = new SqlParameter("@filesetid",SqlDbType.UniqueIdentifier,16,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,filesetID);

				comm.Parameters.Add(p1);
				reader = comm.ExecuteReader();
				while (reader.Read())
				{
					FileAttachment fa = new FileAttachment(context);
					fa._guid = (Guid)reader["fileID"];
					fa._name = (string)reader["fileName"];
					fa._title = (string)reader["fileTitle"];
					fa._path = (string)reader["filepath"];
					fas.Add(fa);
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
			return fas;
		}
		#endregion
	}

}
