/*
 * Implements the user book over a stored context but keeps no data: Users reads as null and
 * discards assignments, Save does nothing, and GetUserBook returns null.
 */
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlClient;
using oaContext;

namespace FileTrans
{
	/// <summary>
	/// IFileTransUserBook 的摘要说明。
	/// </summary>
	internal class FileTransUserBook : IFileTransUserBook	
	{
		private const string SELECTSQL = "select * from " ;
		private IAspxContext _context;
		public FileTransUserBook( IAspxContext context )
		{
			this._context = context;
		}

		public IFileTransUserBook GetUserBook()
		{
			return null;
		}

		public ArrayList Users
		{
			get{ return null; }
			set{}
		}//public ArrayList Users

		public void Save()
		{
		}//public void Save()
	}
}
