using System;

namespace NBusiness.Data
{
    /// <summary>
    /// A rule of an entity that one of its fields breaks.
    /// </summary>
    [Serializable]
    public class ValidationRule
    {
        private string _field;
        private string _errorMessage;

        public ValidationRule(string field, string errorMessage)
        {
            _field = field;
            _errorMessage = errorMessage;
        }

        /// <summary>
        /// The name of the field that breaks the rule.
        /// </summary>
        public string Field
        {
            get { return _field; }
        }

        /// <summary>
        /// What the rule asks of the field.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }
    }
}
