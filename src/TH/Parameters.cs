/*
 * Carries stored-procedure output values back into caller-owned objects. Wrapper<T> is a value
 * holder with its own null flag, reachable through the untyped Wrapper base. FbParameterWrapper
 * exposes an FbParameter as IDbDataParameter but keeps its own name. FbOutParameterWrapper<T>
 * pairs an output FbParameter with a caller's Wrapper and forwards values to it through SetValue.
 * Repository unwraps these before execution and calls SetValue after it.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace FbPerformance.TH
{
    /// <summary>
    /// The base members do nothing or return null, so a subclass that overrides nothing always
    /// reports HasValue as false.
    /// </summary>
    public abstract class Wrapper
    {
        public virtual void Set(Wrapper wrapper)
        {
        }

        public virtual void SetValue(object value)
        {
        }

        public virtual object GetObject()
        {
            return null;
        }

        public bool HasValue
        {
            // For Wrapper<string> built with null, IsNull is false but GetObject returns null, so
            // HasValue is still false.
            get { return this.GetObject() != null; }
        }
    }

    public class Wrapper<T> : Wrapper
    {
        private T _value;
        public T Value
        {
            get
            {
                // Reading Value before any assignment throws; check IsNull or HasValue first.
                if (IsNull)
                    throw new Exception("Is null!");

                return _value;
            }
            set
            {
                // Any assignment, even of null, clears the null flag.
                _isNull = false;
                _value = value;
            }
        }

        public bool IsNull { get { return _isNull; } } 

        private bool _isNull = true;

        public Wrapper(T t)
        {
            // Goes through the Value setter, so a wrapper built with any argument is not IsNull.
            Value = t;
        }

        public Wrapper()
        {
            _isNull = true;
        }

        public override void Set(Wrapper wrapper)
        {
            // When the source holds no value, GetObject returns null and the cast throws for a
            // value type T. For a reference type T, Value becomes null with IsNull false.
            this.Value = (T) wrapper.GetObject();
        }

        public override object GetObject()
        {
            if (IsNull)
                return null;

            return Value;
        }

        public override void SetValue(object value)
        {
            // Values that are not T are ignored, which includes null and DBNull. For Wrapper<int>,
            // a boxed 5 sets Value to 5, while DBNull leaves the previous state.
            if (value is T)
            {
                Value = (T)value;
            }
        }
    }

    /// <summary>
    /// Each member forwards to Parameter except ParameterName, so Parameter must be set before any
    /// other member is used.
    /// </summary>
    public class FbParameterWrapper : IDbDataParameter
    {
        public FbParameter Parameter { get; set; }

        #region IDataParameter Members

        public DbType DbType { get { return Parameter.DbType; } set { Parameter.DbType = value; } }
        public ParameterDirection Direction { get { return Parameter.Direction; } set { Parameter.Direction = value; } }
        public bool IsNullable { get { return Parameter.IsNullable; } }

        private string _parameterName = "";
        /// <summary>
        /// This name is kept here and never copied to Parameter; Repository error messages print
        /// this name.
        /// </summary>
        public string ParameterName { get { return _parameterName; } set { _parameterName = value; } }
        public string SourceColumn { get { return Parameter.SourceColumn; } set { Parameter.SourceColumn = value; } }
        public DataRowVersion SourceVersion { get { return Parameter.SourceVersion; } set { Parameter.SourceVersion = value; } }
        public object Value { get { return Parameter.Value; } set { Parameter.Value = value; } }

        #endregion

        #region IDbDataParameter Members

        public byte Precision { get { return Parameter.Precision; } set { Parameter.Precision = value; } }

        public byte Scale { get { return Parameter.Scale; } set { Parameter.Scale = value; } }

        public int Size { get { return Parameter.Size; } set { Parameter.Size = value; } }

        #endregion

        private FbParameterWrapper()
        {
        }

        public FbParameterWrapper(FbParameter parameter, string name)
        {
            this.Parameter = parameter;
            this._parameterName = name;
        }
    }

    public class FbOutParameter : FbParameterWrapper
    {
        /// <summary>
        /// Repository calls SetValue through this type; the base version ignores the value, and the
        /// generic subclass overrides it.
        /// </summary>
        public virtual void SetValue(object value)
        {
        }

        
        public FbOutParameter(FbParameter parameter, string name) : base(parameter, name)
        {
        }
    }

    public class FbOutParameterWrapper<T> : FbOutParameter
    {
        private T _ref;
        public T Ref
        {
            get { return this._ref; }
            // A Wrapper value is copied into the existing _ref through Set rather than replacing
            // it, so the caller's object keeps receiving values. Any other value throws.
            set
            {
                if (value is Wrapper)
                {
                    (this._ref as Wrapper).Set(value as Wrapper);
                }
                else
                {
                    throw new Exception("Error FbOutParameterWrapper<T> ");
                }
            }
        }

        public FbOutParameterWrapper(FbParameter parameter, T wrapperValue, string name) : base (parameter, name)
        {
            this._ref = wrapperValue;
        }

        /// <summary>
        /// Forwards to the held Wrapper, which keeps only values of its own type.
        /// </summary>
        public override void SetValue(object value)
        {
            (Ref as Wrapper).SetValue(value);
        }
    }

    /// <summary>
    /// Adds nothing to its base; Repository's CreateDataParameter uses it for input parameters.
    /// </summary>
    public class FbInParameterWrapper : FbParameterWrapper
    {
        public FbInParameterWrapper(FbParameter parameter, string name) : base(parameter, name)
        {
        }
    }
}
