using System;
using System.Threading;

namespace Zalmevan.Common.CallContext
{
	/// <summary>
	/// Wraps the value in a reference so clearing it can be seen by flows that copied the holder.
	/// </summary>
	public class
		RunTimeCallContextHolder<T> //Type T indicates generic data type. RunTimeCallContextHolder class is genric and can accept data of any type
	{
		public T HoldingValue { get; set; }
	}

	/// <summary>
	/// The AsyncLocal comes from a delegate, so several instances can share one slot chosen by the
	/// caller.
	/// </summary>
	public class RunTimeCallContext<T>
	{
		//Accepts a function that returns the AsyncLocal to use
		private Func<AsyncLocal<RunTimeCallContextHolder<T>>> _asyncLocalInvoker { get; }

		public RunTimeCallContext(Func<AsyncLocal<RunTimeCallContextHolder<T>>> asyncLocalInvoker)
		{
			this._asyncLocalInvoker = asyncLocalInvoker;
		}

		public virtual T Value
		{
			get
			{
				var logicalValue = _asyncLocalInvoker.Invoke();

				// Returns default(T) when the delegate yields null or nothing is stored.
				if (logicalValue?.Value != null)
				{
					return logicalValue.Value.HoldingValue;
				}

				return default(T);
			}
			set
			{
				var logicalValue = _asyncLocalInvoker.Invoke();
				//Clearing AsyncLocal value
				if (logicalValue != null)
				{
					// Drops the holder from the current flow only; flows that copied the old
					// holder keep its value.
					logicalValue.Value = null;
				}

				// A null value only clears; a non-null value with a null AsyncLocal would throw
				// here.
				if (value != null)
				{
					logicalValue.Value = new RunTimeCallContextHolder<T> {HoldingValue = value};
				}
			}
		}

		public virtual T LogicalGetData()
		{
			var logicalValue = _asyncLocalInvoker.Invoke().Value;
			if (logicalValue != null)
				return logicalValue.HoldingValue;
			return default(T);
		}

		/// <summary>
		/// Goes through a new wrapper on the same delegate, so the effect matches setting Value.
		/// </summary>
		public virtual void LogicalSetData(T value)
		{
			var logicalValue = new RunTimeCallContext<T>(_asyncLocalInvoker);
			logicalValue.Value = value;
		}
	}
}
