/*
 * Defines the sort keys and sort direction for file set searches, and the owner interface through
 * which one user manages folders, file sets, attachments, settings and logs.
 */
using System;
using System.Collections;
using oaContext;

namespace FileTrans
{
	public enum FileSetOrder
	{
		SendDate	//发送时间
		,Sender		//发送人
		,Receiver	//接收人
		,Title		//标题
		,Description	//描述
	}

	public enum OrderAsc
	{
		ASC			//正序
		,DESC		//倒序
	}

	/// <summary>
	/// 业务的拥有者
	/// </summary>
	public interface IFileTransOwner
	{
		string EmployeeID{get;}
		IFileFolder CreateFolder( string sFolderName );
		IFileFolder GetFolder( int FolderID );
		ArrayList GetFolderList( IAspxContext context );
		void DeleteFolder( int FolderID );
		
		IFileSet CreateFileSet( string title );
		IFileSet GetFileSet( string fileid );
		IFileSet GetFileSetByRecv( string fileid );
		/// <summary>
		/// recTotal is passed by reference so the implementation can report a count back along with
		/// the page of results.
		/// </summary>
		ArrayList SearchFileSet( string Senderid
			, int pageSize , int pageNum , ref int recTotal
			, string startTime , string endTime , string sTitle,string sContent
			, int FolderID , ArrayList Orders , OrderAsc asc);

		ArrayList GetAttachments(Guid filesetID);//传输单的附件
		void DeleteFileSet( string fileid );
		void ClearFileSetBefore();
		void MoveFileSetToFolder( string FileID , int sFolderID );
		/// <summary>
		/// FileTransOwner implements this overload explicitly, so it is reachable only through this
		/// interface type.
		/// </summary>
		void MoveFileSetToFolder( string FileID , IFileFolder Folder );
		void MoveFileSetsToFolder( string[] FileID , int sFolderID );
		IFileTransConfig GetFileTransConfig();
		IFileTransUserBook GetUserBook();
		IFileTransLog GetFileTransLog();
	}
}
