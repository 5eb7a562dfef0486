/*
 * Defines a three-member enumeration of sort direction values.
 */
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web.UI;
using NBusiness.Data;

namespace NBusiness.Data
{
	/// <summary>
	/// None is declared first, so it has value zero and is the default.
	/// </summary>
	public enum SortOrder { None, Asc, Desc }
}
