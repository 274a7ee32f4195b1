/*
 * Keeps, for each thread, a stack of frames that each hold one byte array, keyed by managed thread
 * id. Capture pushes a frame, runs the delegate and pops the frame again. Set writes bytes into
 * the calling thread's top frame and Get reads them back, so both only work inside a Push/Pop pair
 * on the same thread. Because the class derives from MarshalByRefObject, the single Local instance
 * can be reached from other AppDomains through a proxy.
 */
namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Two-way exception storage between AppDomains. By serializing the exceptions with its own BinaryFormatter we can pass along
    /// serialization failures that would otherwise result in infinite recursion in the BinaryFormatter on such an exception.
    /// </summary>
    public class CrossDomainExceptionStorage : MarshalByRefObject
    {
        public static string ExceptionDataName = "CyviRel.LastException";
        public static CrossDomainExceptionStorage Local { get; } = new CrossDomainExceptionStorage();

        /// <summary>
        /// Every access uses the calling thread's id, so each Stack is only touched by its own
        /// thread.
        /// </summary>
        private ConcurrentDictionary<int, Stack<ExceptionFrame>> ExceptionStates { get; } = new ConcurrentDictionary<int, Stack<ExceptionFrame>>();
        
        private class ExceptionFrame
        {
            public byte[] Data { get; set; }
        }

        public void Push()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            // The stack is created on a thread's first Push; nested pushes stack up, so two nested
            // Capture calls give a Count of 2.
            ExceptionStates.GetOrAdd(threadId, (i) => new Stack<ExceptionFrame>()).Push(new ExceptionFrame());
        }

        public void Pop()
        {
            var stack = GetStack();
            if (stack != null && stack.Count > 0)
            {
                stack.Pop();
                if (stack.Count == 0)
                {
                    // Removing the emptied stack stops the dictionary from keeping ids of finished
                    // threads; the next Push creates a new one.
                    ExceptionStates.TryRemove(Thread.CurrentThread.ManagedThreadId, out stack);
                }
            }
        }

        public void Capture(Action action)
        {
            Push();
            try
            {
                // Pop runs in finally, so the frame is removed even when the action throws,
                // keeping pushes and pops balanced.
                action.Invoke();
            }
            finally
            {
                Pop();
            }
        }

        public T Capture<T>(Func<T> func)
        {
            Push();
            try
            {
                return func.Invoke();
            }
            finally
            {
                Pop();
            }
        }
        
        public byte[] Get()
        {
            var stack = GetStack();
            // Returns null when the thread has no stack; Peek is not reached on an empty stack
            // because Pop removes a stack once it is empty.
            return stack?.Peek()?.Data;
        }

        public void Set(byte[] data)
        {
            var stack = GetStack();
            // Outside a Push/Pop pair the thread has no stack, so the data is dropped.
            if (null != stack)
                stack.Peek().Data = data;
        }

        private Stack<ExceptionFrame> GetStack()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            Stack<ExceptionFrame> stack = null;
            if (!ExceptionStates.TryGetValue(threadId, out stack))
                stack = null;
            return stack;
        }
    }
}
