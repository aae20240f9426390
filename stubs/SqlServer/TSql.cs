// Part of the SQL Server stand-in (not SQL Server itself): turns the few T-SQL forms that
// FileTrans and its schema use into PostgreSQL. Everything else passes through unchanged.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	/// <summary>
	/// A stored procedure as the stand-in keeps it: its name and its translated body, which binds
	/// the caller's parameters by name when the procedure is called.
	/// </summary>
	public sealed class StoredProcedure
	{
		public string Name;
		public string Body;
	}

	public static class TSql
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
		private static readonly Regex CreateProcedure = new Regex( @"^(?:\s|--[^\n]*\n)*create\s+proc(?:edure)?\s+(\w+)\b.*?\bas\b(.*)$" , Options );
		private static readonly Regex CreateTable = new Regex( @"^(?:\s|--[^\n]*\n)*create\s+table\s+(\w+)" , Options );
		private static readonly Regex Identity = new Regex( @"\bidentity\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)" , Options );
		private static readonly Regex Top = new Regex( @"^\s*select\s+top\s+(\d+)\s+(.*?)[\s;]*$" , Options );
		private static readonly Regex DeleteWithoutFrom = new Regex( @"\bdelete\s+(?!from\b)(\w+)" , Options );
		private static readonly Regex DateAddDay = new Regex( @"\bdateadd\s*\(\s*day\s*,\s*([^,()]+?)\s*,\s*([^,()]+?)\s*\)" , Options );

		/// <summary>
		/// Returns the procedure that a create procedure batch defines, or null for any other batch.
		/// </summary>
		public static StoredProcedure ParseProcedure( string sql )
		{
			Match m = CreateProcedure.Match( sql );
			if( !m.Success )
				return null;
			return new StoredProcedure { Name = m.Groups[1].Value , Body = Translate( m.Groups[2].Value ) };
		}

		public static string Translate( string sql )
		{
			Match table = CreateTable.Match( sql );
			if( table.Success )
			{
				sql = Regex.Replace( sql , @"\bnvarchar\b" , "varchar" , Options );
				sql = Regex.Replace( sql , @"\buniqueidentifier\b" , "uuid" , Options );
				sql = Regex.Replace( sql , @"\bbit\b" , "boolean" , Options );
				sql = Regex.Replace( sql , @"\bdatetime\b" , "timestamp" , Options );
				// PostgreSQL's identity columns take integer types only, and the log's identity is
				// numeric: a sequence of the table's own fills the column by default instead.
				Match identity = Identity.Match( sql );
				if( identity.Success )
				{
					string sequence = table.Groups[1].Value + "_identity";
					sql = "create sequence " + sequence + " start with " + identity.Groups[1].Value
						+ " increment by " + identity.Groups[2].Value + ";\n"
						+ Identity.Replace( sql , "default nextval('" + sequence + "')" );
				}
			}
			sql = Regex.Replace( sql , @"\bgetdate\s*\(\s*\)" , "localtimestamp" , Options );
			sql = Regex.Replace( sql , @"\bisnull\s*\(" , "coalesce(" , Options );
			sql = Regex.Replace( sql , @"\bscope_identity\s*\(\s*\)" , "lastval()::numeric" , Options );
			sql = DateAddDay.Replace( sql , "($2 + ($1) * interval '1 day')" );
			sql = DeleteWithoutFrom.Replace( sql , "delete from $1" );
			sql = Top.Replace( sql , "select $2 limit $1" );
			return sql;
		}
	}
}
