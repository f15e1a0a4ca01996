using System;
using System.Data.Entity.Core.Objects;
using System.Linq.Expressions;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Wraps an Entity Framework compiled query with four arguments, compiling the expression on
    /// the first Invoke instead of at construction.
    /// </summary>
    public class QueryAdapter3<TArg0, TArg1, TArg2, TArg3, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TArg2, TArg3, TResult>> expression;
        private Func<TArg0, TArg1, TArg2, TArg3, TResult> compiledQuery;

        public QueryAdapter3(Expression<Func<TArg0, TArg1, TArg2, TArg3, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            // The check and assignment are not locked, so concurrent first calls may each compile;
            // the last result is kept and each call still gets a working delegate.
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile(expression);
            }
            return compiledQuery(arg0, arg1, arg2, arg3);
        }
    }
    /// <summary>
    /// Same lazy compilation as QueryAdapter3, with three arguments.
    /// </summary>
    public class QueryAdapter2<TArg0, TArg1, TArg2, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TArg2, TResult>> expression;
        private Func<TArg0, TArg1, TArg2, TResult> compiledQuery;

        public QueryAdapter2(Expression<Func<TArg0, TArg1, TArg2, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1, TArg2 arg2)
        {
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile(expression);
            }
            return compiledQuery(arg0, arg1, arg2);
        }
    }

    /// <summary>
    /// Same lazy compilation, with two arguments.
    /// </summary>
    public class QueryAdapter1<TArg0, TArg1, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TResult>> expression;
        private Func<TArg0, TArg1, TResult> compiledQuery;

        public QueryAdapter1(Expression<Func<TArg0, TArg1, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1)
        {
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile(expression);
            }
            return compiledQuery(arg0, arg1);
        }
    }

    /// <summary>
    /// Same lazy compilation, taking only the context.
    /// </summary>
    public class QueryAdapter0<TArg0, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TResult>> expression;
        private Func<TArg0, TResult> compiledQuery;

        public QueryAdapter0(Expression<Func<TArg0, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0)
        {
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile(expression);
            }
            return compiledQuery(arg0);
        }
    }
}
