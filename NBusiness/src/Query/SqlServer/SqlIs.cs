/*
 * Models a SQL IS or IS NOT comparison between two evaluatable operands, keeping negation only in
 * the inherited operator.
 */
namespace NBusiness.Query.SqlServer {
	public class SqlIs: SqlBoolean {
		#region Properties
		public bool Not {
			get  {
				return Operator == SqlBooleanOperator.IsNot;
			}
			set  {
				// Setting Not rewrites that operator, so Not always agrees with it.
				Operator = value ? SqlBooleanOperator.IsNot : SqlBooleanOperator.Is;
			}
		}
		#endregion
		#region .ctor()
		public SqlIs():base(SqlBooleanOperator.Is) {
		}
		public SqlIs(IEvaluatable left, IEvaluatable right) :
			this(left, right, false) {
		}
		public SqlIs(IEvaluatable left, IEvaluatable right, bool not):
			base(left, not ? SqlBooleanOperator.IsNot : SqlBooleanOperator.Is, right) {
		}
		#endregion
	}
}
