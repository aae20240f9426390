/*
 * The per-user entry point to file transfer: it wraps one context and forwards each request, with
 * that context, to FileFolder, FileSet, FileAttachment, FileTransConfig or FileTransLog. Config
 * and log objects are built fresh on every call, so nothing is cached between calls.
 * ClearFileSetBefore links the settings to file sets: it reads the stored clearing cycle, asks
 * FileSet for the sets older than that cycle and deletes each one.
 */
using System;
using System.Collections;
using oaContext;

namespace FileTrans
{
	/// <summary>
	/// IFileTransOwner 的实现。
	/// </summary>
	public class FileTransOwner : IFileTransOwner
	{
		private IAspxContext _context;
		public FileTransOwner( IAspxContext context )
		{
			this._context = context;
		}

		#region IFileTransOwner 成员

		public string EmployeeID
		{
			get
			{
				return this._context.EmployeeID;
			}
		}
		public IFileFolder CreateFolder(string sFolderName)
		{
			return new FileFolder( sFolderName , this._context );
		}

		public IFileFolder GetFolder(int FolderID)
		{
			return new FileFolder( FolderID , this._context );
		}

		public void DeleteFolder(int FolderID)
		{
			FileFolder.DeleteFolder( this._context , FolderID );
		}

		public void MoveFileSetToFolder(string FileID, int FolderID)
		{
			// A single ID is wrapped in a one-element array so the batch move can be reused.
			FileSet.MoveFilesToFolder( new string[]{ FileID } , FolderID , this._context );
		}

		public IFileSet CreateFileSet(string title)
		{
			FileSet fileset = new FileSet( this._context , title );
			return fileset;
		}

		public IFileSet GetFileSet(string fileid)
		{
			return FileSet.GetFileSet( this._context , fileid);
		}

		public IFileSet GetFileSetByRecv(string fileid)
		{
			return FileSet.GetFileSetByRecv( this._context , fileid );
		}

		public ArrayList GetAttachments(Guid filesetID)
		{
			return FileAttachment.GetFileAttachments( this._context , filesetID );
		}		

		public void DeleteFileSet(string fileid)
		{
			IFileSet fileset = FileSet.GetFileSet( this._context , fileid );
			fileset.Delete();
		}

		public void MoveFileSetsToFolder( string[] FileID , int sFolderID )
		{
			FileSet.MoveFilesToFolder( FileID , sFolderID , this._context );
		}

		public void ClearFileSetBefore()
		{
			IFileTransConfig config = this.GetFileTransConfig();
			// A zero or negative cycle disables clearing; 0 is also the default when no config row
			// exists.
			if( config.CircleOfClearLog <= 0 )
				return;

			ArrayList arr = FileSet .GetFileSetBefore( this._context , config.CircleOfClearLog );
			if( null != arr )
			{
				foreach( IFileSet fileset in arr )
				{
					fileset .Delete();
				}
			}//if( null != arr )
		}

		/// <summary>
		/// This is an explicit implementation, so it can only be called through IFileTransOwner; it
		/// moves the set by the folder's FolderID.
		/// </summary>
		void IFileTransOwner.MoveFileSetToFolder(string FileID, IFileFolder Folder)
		{
			this.MoveFileSetToFolder( FileID , Folder.FolderID );
		}

		/// <summary>
		/// Uses the context passed in, not the one stored in this owner.
		/// </summary>
		public ArrayList GetFolderList( IAspxContext context )
		{
			return FileFolder.GetFolderList( context );
		}
		public IFileTransConfig GetFileTransConfig()
		{
			return FileTransConfig.GetLogConfig( this._context );
		}

		public IFileTransUserBook GetUserBook()
		{
			// Returns null rather than a user book, so callers must handle null.
			return null;
		}

		public IFileTransLog GetFileTransLog()
		{
			return new FileTransLog( this._context );
		}
		

		public ArrayList SearchFileSet(string Senderid, int pageSize, int pageNum, ref int recTotal,string startTime , string endTime , string sTitle,string sContent , int FolderID, ArrayList Orders,OrderAsc asc)
		{
			// The arguments are reordered for SearchAllFileSet; keep this mapping in step if
			// either signature changes.
			return FileSet.SearchAllFileSet( this._context , FolderID , pageSize , pageNum , ref recTotal , sTitle , sContent , startTime , endTime , Senderid , Orders , asc );
		}

		

		#endregion
	}
}
