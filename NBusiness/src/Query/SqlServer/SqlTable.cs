/*
 * Models a SQL Server table with an optional alias and renders it as a bracket-quoted "[name] AS
 * [alias]" fragment. Each query method starts a new SqlSelect from this table, so a table can open
 * a fluent query chain.
 */
using System;
using System.Text;

namespace NBusiness.Query.SqlServer
{
	public class SqlTable: ITable
	{
		private String _name;
		private String _alias;

		public SqlTable()
		{
		}

		public SqlTable(String name)
			: this(name, null)
		{
		}

		public SqlTable(String name, String alias)
		{
			_name = name;
			_alias = alias;
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string Alias
		{
			get { return _alias; }
			set { _alias = value; }
		}

		public string ToSql()
		{
			// Renders with a fresh SqlQueryContext, not one shared with other parts of a query.
			return ToSql(new SqlQueryContext());
		}

		public string ToSql(IQueryContext context)
		{
			StringBuilder sql = new StringBuilder();
			sql.Append("[" + QuoteIdentifier(_name) + "]");
			(context as SqlQueryContext).EnsureAlias(this);
			// The alias is read only after the context's EnsureAlias call on this table.
			sql.Append(" AS [" + QuoteIdentifier(_alias) + "]");
			return sql.ToString();
		}

		private static string QuoteIdentifier(string identifier)
		{
			// Doubles each closing bracket, so a]b renders as [a]]b]; null passes through as null.
			return identifier == null ? null : identifier.Replace("]", "]]");
		}

		/// <summary>
		/// Lets "table &amp; condition" build a SELECT from this table filtered by that condition.
		/// </summary>
		public static SqlSelect operator &(SqlTable table, SqlBoolean e)
		{
			return new SqlSelect().From(table).Where(e) as SqlSelect;
		}

		#region ISource Partial

		public IQuery Where(IExpression expression)
		{
			return new SqlSelect().From(this).Where(expression);
		}

		public IQuery OrderBy(IOrder orderBy)
		{
			return new SqlSelect().From(this).OrderBy(orderBy);
		}

		public IQuery OrderBy(SortOrder order, params IColumn[] columns)
		{
			return new SqlSelect().From(this).OrderBy(order, columns);
		}

		public IQuery GroupBy(params IColumn[] groupBy)
		{
			return new SqlSelect().From(this).GroupBy(groupBy);
		}

		public IQuery Join(IJoin join)
		{
			return new SqlSelect().From(this).Join(join);
		}

		public IQuery Select(params ISelectable[] selectable)
		{
			return new SqlSelect().From(this).Select(selectable);
		}


		#endregion

		#region ITable Members

		/// <summary>
		/// Changes this instance instead of copying it, and returns it for chaining.
		/// </summary>
		public ITable As(string alias)
		{
			_alias = alias;
			return this;
		}

		#endregion

		#region object Members

		public override string ToString()
		{
			return ToSql();
		}

		#endregion
	}
}
