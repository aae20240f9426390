/*
 * Declares paged reading, writing and deletion of log entries and clearing by age, with each entry
 * exposed as IFileTransLogInfo, which has only getters.
 */
using System;
using System.Collections;

namespace FileTrans
{
	/// <summary>
	/// IFileTransLog 的摘要说明。
	/// </summary>
	public interface IFileTransLog
	{
		ArrayList GetLogs( int pageNum , int pageSize , int curPage ,ref int nTotalRecord );
		void WriteLog( string content );
		void DeleteLog( int[] ids );
		void ClearLogBefore( int day );
	}

	public interface IFileTransLogInfo
	{
		
		//只读
		int ID
		{get;}
		//只读
		string Content
		{get;}
		//只读
		DateTime Datetime
		{get;}
	}
}
