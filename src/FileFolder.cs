/*
 * Manages per-employee folders in the FileTransFolder table; every statement filters or writes
 * employee_id from the context, so one employee's folders are hidden from another. The name
 * constructor checks the name and creates the folder through a stored procedure in one
 * transaction; the id constructor loads the name, and folder id 0 stands for the unclassified
 * folder and is never looked up. The static DeleteFolder refuses while FileSet reports files in
 * the folder, while the instance Delete first moves the folder's file sets to folder 0; each
 * commits or rolls back as one transaction. File set queries go to FileSet with this folder's id.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace FileTrans
{
	/// <summary>
	/// Thrown by the name constructor when this employee already has a folder of that name.
	/// </summary>
	public class FolderNameExistsException : Exception
	{
		public FolderNameExistsException()
		{
		}
	}

	/// <summary>
	/// Thrown when an id matches no folder of the current employee, and also by Save when the new
	/// name is already taken.
	/// </summary>
	public class FolderNotExistsException : Exception
	{
		public FolderNotExistsException()
		{
		}
	}

	/// <summary>
	/// Thrown by the static DeleteFolder while the folder still holds files.
	/// </summary>
	public class FolderExistFilesException : Exception
	{
		public FolderExistFilesException()
		{
		}
	}

	internal class FileFolder : IFileFolder
	{
		/// <summary>
		/// Id of the unclassified folder; the id constructor skips the lookup for it, leaving
		/// FolderName null, and Delete moves file sets into it.
		/// </summary>
		public const int UNHANDLEFORLDERID=0;
		private const string SQLGETALLFOLDERS = "select FolderID,FolderName from FileTransFolder where employee_id = @empid";
		private const string SQLFINDFOLDER = "select FolderID from FileTransFolder where FolderName = @name and employee_id = @empid";
		private const string SQLGETFOLDER = "select FolderName from FileTransFolder where FolderID = @id and employee_id = @empid";
		private const string SQLUPDATEFOLDER = "update FileTransFolder set FolderName = @name where FolderID = @id and employee_id = @empid";
		private const string SQLDELETEFOLDER = "delete FileTransFolder where FolderID = @id and employee_id = @empid";
		/// <summary>
		/// Inserts the folder and returns the new id as the first column of its first row.
		/// </summary>
		private const string SQLCREATEFOLDER = "OA_FileTrans_CreateFolder";

		private int _nFolderID;
		private string _sFolder;
		private oaContext.IAspxContext _context;


		#region Constructor
		/// <summary>
		/// The name check and the insert share one transaction; on any failure, a taken name
		/// included, it is rolled back and the exception passed on.
		/// </summary>
		public FileFolder(string FolderName,oaContext.IAspxContext context) //新建文件夾
		{
			_context = context;
			_sFolder = FolderName;

			SqlConnection con = null;
			SqlTransaction trans = null;
			try
			{
				con = new SqlConnection(_context.dbstrEIPDb);

				con.Open();
				trans = con.BeginTransaction();

				// When the name exists, the lookup has also set _nFolderID to that folder's id
				// before the exception below.
				bool folderexist = FindFolder(con,trans);

				if (!folderexist)
					CreateFolder(con,trans);
				else
					throw new FolderNameExistsException();

				trans.Commit();
			}
			catch(Exception e)
			{
				if (null != trans) trans.Rollback();
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
		}

		/// <summary>
		/// An id owned by another employee throws FolderNotExistsException just like an unknown
		/// one.
		/// </summary>
		public FileFolder(int FolderID,oaContext.IAspxContext context)		//打開文件夾
		{
			_context = context;
			_nFolderID = FolderID;
			if (UNHANDLEFORLDERID == _nFolderID) 
				return;

			SqlConnection con = null;

			try
			{
				con = new SqlConnection(_context.dbstrEIPDb);

				con.Open();
				bool folderexist = GetFolder(con);
				if (!folderexist)
					throw new FolderNotExistsException();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
		}

		/// <summary>
		/// Builds an object without touching the database; callers set the fields themselves or
		/// need only the id.
		/// </summary>
		private FileFolder(oaContext.IAspxContext context,int FolderID) //從RecordSet構造Folder
		{
			_context = context;
			_nFolderID = FolderID;
		}
		#endregion

		#region 靜態方法 GetFolderList, DeleteFolder 
		/// <summary>
		/// 取得用戶名的文件夾表
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static ArrayList GetFolderList(oaContext.IAspxContext context)//取目錄清單
		{
			ArrayList fs = new ArrayList();

			SqlConnection con = null;
			SqlDataReader reader = null;
			try
			{
				con = new SqlConnection(context.dbstrEIPDb);
				con.Open();
				SqlCommand comm = new SqlCommand(SQLGETALLFOLDERS,con);
				SqlParameter p1 = new SqlParameter("@empid",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,context.EmployeeID);

				comm.Parameters.Add(p1);
				reader = comm.ExecuteReader();
				FileFolder folder=null;
				while (reader.Read())
				{
					// Id and name come straight from the row, bypassing the lookup in the public
					// id constructor.
					folder = new FileFolder(context,UNHANDLEFORLDERID);
					folder._nFolderID = (int)reader["FolderID"];
					folder._sFolder = (string)reader["FolderName"];
					folder._context = context;
					fs.Add(folder);
				}
				// An employee with no folders gets an empty list.
				reader.Close();
				return fs;
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
		}

		/// <summary>
		/// 刪除文件夾,文件夾中仍存在文件集時不能刪除,用事務處理
		/// </summary>
		/// <param name="FolderID"></param>
		public static void DeleteFolder(oaContext.IAspxContext context,int FolderID)
		{

			// The private constructor makes no existence check, so an unknown id, or another
			// employee's, deletes no row and still commits.
			FileFolder folder = new FileFolder(context,FolderID);
			SqlConnection con = null;
			SqlTransaction trans = null;
			try
			{
				con = new SqlConnection(context.dbstrEIPDb);

				con.Open();
				trans = con.BeginTransaction();
				// If FileSet reports any file in the folder, nothing is deleted and the throw
				// below rolls the transaction back.
				if(folder.CanDeleteFolder(con,trans))
				{
					folder.DeleteFolder(con,trans);
					trans.Commit();
				}
				else
				{
					throw new FolderExistFilesException();
				}

			}
			catch(Exception e)
			{
				if (null != trans) trans.Rollback();
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
		}


		#endregion

		#region Internal method of Service side
		private bool CanDeleteFolder(SqlConnection con,SqlTransaction trans)
		{
			return !FileSet.ExistsFileInFolder(con,trans,_nFolderID);
		}

		private ArrayList GetAllFileSet()
		{
			ArrayList result = FileSet.GetAllFileSetInFolder(_context,_nFolderID);
			return result;
		}
		#endregion
		#region internal method for DeleteFolder

		#region for DeleteFolder
		/// <summary>
		/// Deletes only the row matching both id and employee; no match is not an error. Both the
		/// static DeleteFolder and Delete call it inside their own transaction.
		/// </summary>
		internal void DeleteFolder(SqlConnection con,SqlTransaction trans)
		{
			try
			{

				SqlCommand comm = new SqlCommand(SQLDELETEFOLDER,con,trans);
				SqlParameter p1 = new SqlParameter("@id",SqlDbType.Int,50,ParameterDirection.Input,
					false,0,4,"",DataRowVersion.Default,_nFolderID);
				SqlParameter p2 = new SqlParameter("@empid",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_context.EmployeeID);
				comm.Parameters.Add(p1);
				comm.Parameters.Add(p2);
				comm.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw e;
			}
			}
		#endregion


		#endregion

		#region internal method for CreateFolder
		/// <summary>
		/// Always returns true; throws when the procedure returns no row or a first column that is
		/// not decimal.
		/// </summary>
		private bool CreateFolder(SqlConnection con,SqlTransaction trans)
		{
			SqlDataReader reader = null;
			try
			{
				SqlCommand comm = new SqlCommand(SQLCREATEFOLDER,con,trans);
				comm.CommandType = CommandType.StoredProcedure;
				SqlParameter p1 = new SqlParameter("@folderName",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_sFolder);
				SqlParameter p2 = new SqlParameter("@empid",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_context.EmployeeID);
				comm.Parameters.Add(p1);
				comm.Parameters.Add(p2);
				reader = comm.ExecuteReader();
				
				reader.Read();
				// The id arrives as a decimal and becomes an int through its text form: 17 becomes
				// "17", then 17.
				_nFolderID = int.Parse(((decimal)reader[0]).ToString());
				
				return true;
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (null != reader) reader.Close();
			}
		}
		#endregion

		#region internal method for GetFolder
		private bool GetFolder(SqlConnection con,SqlTransaction trans)
		{
			SqlCommand comm = new SqlCommand(SQLGETFOLDER,con,trans);
			return InternalGetFolder(comm);
		}

		private bool GetFolder(SqlConnection con)
		{
			SqlCommand comm = new SqlCommand(SQLGETFOLDER,con);
			return InternalGetFolder(comm);
		}

		/// <summary>
		/// Adds both parameters to the given command, so a command serves one lookup; on a match
		/// FolderName is loaded and true returned.
		/// </summary>
		private bool InternalGetFolder(SqlCommand sqlCommand)
		{
			SqlDataReader reader = null;
			try
			{
				SqlParameter p1 = new SqlParameter("@id",SqlDbType.Int,4,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_nFolderID);
				SqlParameter p2 = new SqlParameter("@empid",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_context.EmployeeID);

				sqlCommand.Parameters.Add(p1);
				sqlCommand.Parameters.Add(p2);
				reader = sqlCommand.ExecuteReader();
				if (reader.Read())
				{
					// Throws InvalidCastException when FolderName is DBNull.
					_sFolder = (string)reader["FolderName"];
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
				if (null != reader) reader.Close();
			}
		}
		#endregion


		#region internal method for FindFolder
		private bool FindFolder(SqlConnection con,SqlTransaction trans)
		{
			SqlCommand comm = new SqlCommand(SQLFINDFOLDER,con,trans);
			return InternalFindFolder(comm);
		}

		private bool FindFolder(SqlConnection con)
		{
			SqlCommand comm = new SqlCommand(SQLFINDFOLDER,con);
			return InternalFindFolder(comm);
		}

		/// <summary>
		/// On a name match for the current employee, _nFolderID is overwritten with that folder's
		/// id.
		/// </summary>
		private bool InternalFindFolder(SqlCommand sqlCommand)
		{
			SqlDataReader reader = null;
			try
			{
				SqlParameter p1 = new SqlParameter("@name",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_sFolder);
				SqlParameter p2 = new SqlParameter("@empid",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_context.EmployeeID);

				sqlCommand.Parameters.Add(p1);
				sqlCommand.Parameters.Add(p2);
				reader = sqlCommand.ExecuteReader();
				if (reader.Read())
				{
					_nFolderID = (int)reader["FolderID"];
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
				if (null != reader) reader.Close();
			}
		}
	#endregion

	#region internal method for UpdateFolder
		/// <summary>
		/// Renames the row matching id and employee to the current FolderName inside the caller's
		/// transaction.
		/// </summary>
		private void UpdateFolder(SqlConnection con,SqlTransaction trans)
		{
			try
			{
				SqlCommand comm = new SqlCommand(SQLUPDATEFOLDER,con,trans);
				SqlParameter p1 = new SqlParameter("@name",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_sFolder);
				SqlParameter p2 = new SqlParameter("@id",SqlDbType.Int,50,ParameterDirection.Input,
					false,0,4,"",DataRowVersion.Default,_nFolderID);
				SqlParameter p3 = new SqlParameter("@empid",SqlDbType.NVarChar,50,ParameterDirection.Input,
					false,0,0,"",DataRowVersion.Default,_context.EmployeeID);
				comm.Parameters.Add(p1);
				comm.Parameters.Add(p2);
				comm.Parameters.Add(p3);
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
		#endregion


		#region IFolder 成員
		public int FolderID
		{
			get
			{
				return _nFolderID;
			}
		}

		public string FolderName
		{
			get
			{
				return _sFolder;
			}
			set
			{
				_sFolder = value;
			}
		}

		/// <summary>
		/// Read from the context on each call, not stored in the object.
		/// </summary>
		public string Employee_ID
		{
			get
			{
				return _context.EmployeeID;
			}
		}

		/// <summary>
		/// When this employee already has a folder with the current FolderName,
		/// FolderNotExistsException is thrown and the transaction rolled back, and _nFolderID has
		/// by then taken that other folder's id; otherwise the row is renamed.
		/// </summary>
		public void Save()
		{
			SqlConnection con = null;
			SqlTransaction trans = null;
			try
			{
				con = new SqlConnection(_context.dbstrEIPDb);

				con.Open();
				trans = con.BeginTransaction();
				bool folderexist = FindFolder(con,trans);

				if (!folderexist)
					UpdateFolder(con,trans);
				else
					throw new FolderNotExistsException();

				trans.Commit();
			}
			catch(Exception e)
			{
				if (null != trans) trans.Rollback();
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
		}

		public void Delete()
		{
			//先將文件夾下的文件集移到未分類文件夾,再刪除文件夾,用事務處理
			SqlConnection con = null;
			SqlTransaction trans = null;
			try
			{
				con = new SqlConnection(_context.dbstrEIPDb);

				con.Open();
				trans = con.BeginTransaction();
				
				// The move to folder 0 and the delete share one transaction, so a failed delete
				// also undoes the move.
				FileSet.MoveAllFolderFilesToFolder(con,trans,_nFolderID,UNHANDLEFORLDERID,_context.EmployeeID);
					this.DeleteFolder(con,trans);
				trans.Commit();

			}
			catch(Exception e)
			{
				if (null != trans) trans.Rollback();
				throw e;
			}
			finally
			{
				if (null != con) con.Close();
			}
		}

		/// <summary>
		/// The file set's own Save runs outside any transaction of this class.
		/// </summary>
		public void AddFileSet(IFileSet fileset)
		{
			fileset.SetFolder(_nFolderID);
			fileset.Save();
		}

		/// <summary>
		/// Paging, sort columns and direction go unchanged to FileSet; recTotal is passed by ref so
		/// FileSet can set the total count.
		/// </summary>
		public ArrayList GetAllFileSet(int pageSize,int pageNum,ref int recTotal,ArrayList Orders,OrderAsc asc)
		{
			return FileSet.GetAllFileSetInFolder(_context,_nFolderID,pageSize,pageNum,ref recTotal,Orders,asc);
		}

		/// <summary>
		/// Only FileID is passed to FileSet.GetFileSetByRecv; this folder's id plays no part in the
		/// lookup.
		/// </summary>
		public IFileSet GetFileSet(string FileID)
		{
			return FileSet.GetFileSetByRecv(_context,FileID);
		}
		#endregion
	}
}
