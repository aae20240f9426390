/*
 * Declares a user's folder of file sets, with identity, renaming, persistence, adding a set and
 * paged, ordered listing of its contents.
 */
using System.Collections;

namespace FileTrans
{
	/// <summary>
	/// IFileFolder 的摘要说明。
	/// </summary>
	public interface IFileFolder
	{
		int FolderID{get;}
		string FolderName{get; set;}
		string Employee_ID{get;}
		
		void Save();
		void Delete();
		void AddFileSet( IFileSet fileset );

		ArrayList GetAllFileSet( int pageSize , int pageNum , ref int recTotal , ArrayList Orders , OrderAsc asc);
		IFileSet GetFileSet( string nFolderID );
	}
}
