/*
 * Declares the three stored file-transfer settings and a Save that persists them.
 */
namespace FileTrans
{
	/// <summary>
	/// IFileTransConfig 的摘要说明。
	/// </summary>
	public interface IFileTransConfig
	{
		int NumOfAttachments {get;set;}
		int MaxSizeOfAttchment {get;set;}
		int CircleOfClearLog {get;set;}

		void Save();
	}
}
