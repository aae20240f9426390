/*
 * Declares a replaceable list of users and a Save to persist it.
 */
using System.Collections;

namespace FileTrans
{
	/// <summary>
	/// 暂时不实现
	/// </summary>
	public interface IFileTransUserBook
	{
		ArrayList Users{ get; set; }
		
		void Save();
	}
}
