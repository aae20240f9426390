namespace oaContext
{
	/// <summary>
	/// The signed-in employee's context. The web application implements it and hands it in.
	/// </summary>
	public interface IAspxContext
	{
		/// <summary>
		/// Connection string of the EIP database.
		/// </summary>
		string dbstrEIPDb{ get; }
		string EmployeeID{ get; }
		string calEmployeeName{ get; }
		/// <summary>
		/// Root folder of the stored attachment files.
		/// </summary>
		string ntfsFileSavePath{ get; }
	}
}
