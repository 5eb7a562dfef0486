using System;
using NBusiness.DB;
using System.Data.SqlTypes;

namespace NBusiness.Query.SqlServer
{
  /// <summary>
  /// Translates a left like right or left not like right clause 
  /// such that they work in SQL Server.
  /// </summary>
  public class SqlLike : SqlBoolean
  {
    /// <summary>
    /// Gets or sets a value indicating whether this is a NOT LIKE.
    /// </summary>
    public Boolean Not
    {
      // Any operator other than Like reads as NOT. The constructors only ever pass Like or
      // NotLike, so in practice true means NotLike.
      get { return Operator == SqlBooleanOperator.Like ? false : true; }
      // Assigning false always resets the operator to Like, whatever it held before.
      set { Operator = (value == true ? SqlBooleanOperator.NotLike : SqlBooleanOperator.Like); }
    }
    /// <summary>
    /// Creates an instance of the object.
    /// </summary>
    public SqlLike() : base(SqlBooleanOperator.Like) {}
    /// <summary>
    /// Creates an instance of the object.
    /// </summary>
    /// <param name="left">The left-hand item to be evaluated.</param>
    /// <param name="right">The right-hand item to be evaluated.</param>
    public SqlLike(IEvaluatable left, IEvaluatable right) : this(left, right, false) {}
    /// <summary>
    /// Creates an instance of the object.
    /// </summary>
    /// <param name="left">The left-hand item to be evaluated.</param>
    /// <param name="right">The right-hand item to be evaluated.</param>
    /// <param name="not">A value indicating whether this is a NOT stmt.</param>
    public SqlLike(IEvaluatable left, IEvaluatable right, Boolean not) : base(left, not == true ? SqlBooleanOperator.NotLike : SqlBooleanOperator.Like, right) {}
  }
}
