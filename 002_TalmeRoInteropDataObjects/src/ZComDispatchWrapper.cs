/*
 * Wraps a late-bound COM object and forwards property reads, property writes and method calls to
 * it by name through reflection's InvokeMember. Every public call path ends in Invoke. Invoke
 * swaps any wrapper arguments for their Inner objects before the call. It also wraps a result that
 * is IDispatchGuidHolder, so further calls can be chained on it. CreateInstanceFromProgID builds
 * the wrapped object from a ProgID, and the constructor accepts an existing object.
 */
using TalmeRo.Common;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TalmeRo.Interop.DataObjects
{
    public partial class ZComDispatchWrapper
    {
        /// <summary>
        /// The wrapped object; every Invoke call is made against its runtime type, and the field
        /// stays the same for the wrapper's lifetime.
        /// </summary>
        public readonly object Inner;
        public ZComDispatchWrapper(object dispatch)
        {
            Argument.NotNull(dispatch, nameof(dispatch));
            Inner = dispatch;
        }
        /// <summary>
        /// Returns null without throwing when throwIfFailed is false and the created object is not
        /// IDispatchGuidHolder; with throwIfFailed set, that case throws a COMException instead.
        /// </summary>
        public static ZComDispatchWrapper CreateInstanceFromProgID(string progID, bool throwIfFailed)
        {
            // An unregistered ProgID throws when throwIfFailed is set; otherwise there is no type,
            // no instance, and null is returned below.
            var type = Type.GetTypeFromProgID(progID, throwIfFailed);
            var inner = type == null ? null : Activator.CreateInstance(type);
            ZComDispatchWrapper ret = null;

            if (inner is IDispatchGuidHolder)
            {
                ret = new ZComDispatchWrapper(inner);
            }
            else if (throwIfFailed)
            {
                throw new COMException("Object does not implement IDispatch");
            }

            return ret;
        }

        public object InvokeGetProperty(string propName)
        {
            Argument.NotNull(propName, nameof(propName));
            // An empty argument array makes this a read with no index parameters.
            return Invoke(propName, BindingFlags.GetProperty, new object[0]);
        }
        public object InvokeSetProperty(string propName, object value)
        {
            Argument.NotNull(propName, nameof(propName));
            if (value is ZComDispatchWrapper)
            {
                // The caller's wrapper is replaced by the raw object it holds, so the COM side
                // receives a type it can bind.
                value = ((ZComDispatchWrapper)value).Inner;
            }
            return Invoke(propName, BindingFlags.SetProperty, new[] { value });
        }

        public object InvokeMethod(string methodName)
        {
            Argument.NotNull(methodName, nameof(methodName));
            // Calls the member with no parameters by passing an empty array rather than null.
            return Invoke(methodName, BindingFlags.InvokeMethod, new object[0]);
        }

        public object InvokeMethod(string methodName, params object[] args)
        {
            Argument.NotNull(methodName, nameof(methodName));
            Argument.NotNull(args, nameof(args));
            // Invoke overwrites wrapper entries of args in place, so an array passed in explicitly
            // comes back holding the Inner objects.
            return Invoke(methodName, BindingFlags.InvokeMethod, args);
        }

        public void AddEventHandler(string eventName, Delegate handler)
        {
            throw new NotImplementedException("This is hard..");
        }

        public virtual object Invoke(string memberName, BindingFlags memberType, object[] args)
        {
            Argument.NotNull(memberName, nameof(memberName));
            Argument.NotNull(args, nameof(args));

            // unwrap this before it hits the inner object, otherwise
            // it chokes because it can't figure out our type
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is ZComDispatchWrapper)
                {
                    args[i] = ((ZComDispatchWrapper)args[i]).Inner;
                }
            }

            // memberType adds the kind of access (get, set or call) to lookup flags that limit the
            // search to instance members declared on Inner's own type, public or not.
            var flags =
                BindingFlags.DeclaredOnly | BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic |
                memberType;

            object returnValue;
            try
            {
                returnValue = Inner.GetType().InvokeMember(memberName, flags, null, Inner, args);
            }
            catch (TargetInvocationException tie)
            {
                // Rethrows the exception raised by the member itself, so callers see that
                // exception instead of the reflection wrapper around it.
                throw tie.InnerException;
            }

            // Returned objects that are IDispatchGuidHolder come back wrapped, so results such as
            // sub-objects can be used with the same Invoke methods.
            if (returnValue is IDispatchGuidHolder)
            {
                returnValue = new ZComDispatchWrapper(returnValue);
            }
            return returnValue;
        }
    }
}
