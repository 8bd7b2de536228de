/*
 * Collects cleanup callbacks on a stack and runs them when the current application domain unloads
 * or the process exits. The static constructor creates the shared lock and a single instance. The
 * private constructor attaches one handler to both events. AddHandler pushes callbacks under that
 * lock, and SingletonDomainUnload walks the stack under the same lock, so registration and the
 * unload run cannot interleave.
 */
using System;
using System.Collections;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

namespace CrtImplementationDetails
{
	internal class ModuleUninitializer : Stack
	{
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				// lockTaken records whether Enter succeeded, so the finally block releases the
				// lock only when it is held.
				Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
				// Prepares the delegate ahead of time so it can be invoked from the constrained
				// region during unload.
				RuntimeHelpers.PrepareDelegate(handler);
				base.Push(handler);
			}
			finally
			{
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			ModuleUninitializer.@lock = new object();
			ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler eventHandler = new EventHandler(this.SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += eventHandler;
			AppDomain.CurrentDomain.ProcessExit += eventHandler;
		}

		[SecurityCritical, PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
				IEnumerator enumerator = base.GetEnumerator();
				try
				{
					// Stack enumeration starts at the top, so the handler added last runs first.
					while (enumerator.MoveNext())
					{
						EventHandler eventHandler = (EventHandler)enumerator.Current;
						// If a handler throws, the remaining handlers are skipped, but both
						// finally blocks still dispose the enumerator and release the lock.
						eventHandler(source, arguments);
					}
				}
				finally
				{
                    
				    var disposable = enumerator as IDisposable;
				    if (disposable != null)
				    {
				        disposable.Dispose();
				    }
				}
			}
			finally
			{
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
			}
		}

        internal static ModuleUninitializer _ModuleUninitializer;

		private static object @lock;
	}
}
