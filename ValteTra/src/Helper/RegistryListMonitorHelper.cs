using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using ValteTra.NativeCode;

namespace ValteTra.Helper
{
  /// <summary>
  /// Allows you to monitor registry changes. It doesn't matter if the registry
  /// lives in HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER.
  /// One registry or many registries can be watched with 1 <see cref="RegChanged"/>
  /// event.
  /// </summary>
  public class RegistryListMonitorHelper
  {
    #region private members

    /// <summary>
    /// Keys in this list are watched together and raise one shared RegChanged event. It may only
    /// change while monitoring is stopped.
    /// </summary>
    private List<RegistryKey> _registryKeyList;
    private List<RegistryKey> _openedKeyList = new List<RegistryKey>();
    private Thread _thread;
    private object _threadLock = new object();
    private ManualResetEvent _eventTerminate = new ManualResetEvent(false);
    private RegChangeNotifyFilter _regFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Attribute |
                                               RegChangeNotifyFilter.Value | RegChangeNotifyFilter.Security;

    private static readonly Type _source = typeof(RegistryListMonitorHelper);

    #endregion

    #region events
    /// <summary>
    /// Occurs when the change occurrs in registry
    /// </summary>
    public event EventHandler RegChanged;

    /// <summary>
    /// occurs when error occurs in monitoring thread
    /// </summary>
    public event ErrorEventHandler Error;

    #endregion

    #region ctor

    public RegistryListMonitorHelper()
    {
      _registryKeyList = new List<RegistryKey>();
    }

    #endregion

    #region methods

    #region registry list handling

    /// <summary>
    /// Adds the key to list of monitoring keys
    /// </summary>
    /// <param name="registryKey">
    /// An open SHKEY returned by the <see cref="Microsoft.Win32.Registry"/> class.
    /// Basically the one of <see cref="Microsoft.Win32.Registry.LocalMachine"/> or
    /// <see cref="Microsoft.Win32.Registry.CurrentUser"/> class.
    /// </param>
    /// <exception cref="System.ArgumentNullException">If argument passed is null</exception>
    /// <exception cref="System.InvalidOperationException">If the monitoring thread is already running</exception>
    public void AddRegistry(RegistryKey registryKey)
    {
      lock (_threadLock)
      {
        // The key list is read by the monitor thread without locking, so every change is refused
        // while it runs.
        if (IsMonitoring)
        {
          throw new InvalidOperationException("Monitoring thread is running");
        }

        if (registryKey == null)
        {
          throw new ArgumentNullException("registryKey is null");
        }

        _registryKeyList.Add(registryKey);
      }
    }

    /// <summary>
    /// Adds the key to list of monitoring keys
    /// </summary>
    /// <exception cref="System.ApplicationException">If the registry key trying to add does not exists</exception>
    /// <exception cref="System.InvalidOperationException">If monitoring thread is already running</exception>
    public void AddRegistry(RegistryHive hive, string path, RegistryView view)
    {
      lock (_threadLock)
      {
        if (IsMonitoring)
        {
          throw new InvalidOperationException("Monitoring thread is running");
        }

        // The opened key is stored and disposed later by ClearRegistries. Any other key is owned
        // by the caller.
        var registryKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);

        if (registryKey == null)
        {
          throw new ApplicationException("Can't monitor registry that does not exits");
        }

        _registryKeyList.Add(registryKey);
        _openedKeyList.Add(registryKey);

      }
    }

    /// <summary>
    /// Removes registry key from monitoring list
    /// </summary>
    /// <exception cref="System.InvalidOperationException">If monitoring thread is running</exception>
    public void RemoveRegistry(RegistryKey registryKey)
    {
      lock (_threadLock)
      {
        if (IsMonitoring)
        {
          throw new InvalidOperationException("Monitoring thread is running");
        }

        if (registryKey != null)
          _registryKeyList.Remove(registryKey);
      }
    }

    /// <summary>
    /// Removes registry from monitoring list
    /// </summary>
    /// <exception cref="System.InvalidOperationException">If the monitoring thread is already running</exception>
    public void RemoveRegistry(RegistryHive hive, string path, RegistryView view)
    {
      lock (_threadLock)
      {
        if (IsMonitoring)
        {
          throw new InvalidOperationException("Monitoring thread is running");
        }

        // A freshly opened key is a different instance from the one in the list, so the stored key
        // is found by its name and view, then removed, and disposed if this helper opened it.
        var registryKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);

        if (registryKey != null)
        {
          var storedKey = _registryKeyList.Find(k => k.View == registryKey.View && string.Equals(k.Name, registryKey.Name, StringComparison.OrdinalIgnoreCase));
          _registryKeyList.Remove(storedKey);
          if (_openedKeyList.Remove(storedKey))
            storedKey.Dispose();
          registryKey.Dispose();
        }
      }
    }

    /// <summary>
    /// Removes all registries from monitoring list
    /// </summary>
    /// <exception cref="System.InvalidOperationException">If the monitoring
    /// thread is already running</exception>
    public void ClearRegistries()
    {
      lock (_threadLock)
      {
        if (IsMonitoring)
        {
          throw new InvalidOperationException("Monitoring thread is running");
        }

        foreach (var registryKey in _openedKeyList)
        {
          registryKey.Dispose();
        }

        _registryKeyList.Clear();
        _openedKeyList.Clear();
      }
    }

    #endregion


    #region thread control methods

    /// <summary>
    /// Starts monitoring thread
    /// </summary>
    public void Start()
    {
      lock (_threadLock)
      {
        if (!IsMonitoring)
        {
          _eventTerminate.Reset();
          _thread = new Thread(MonitorThread);
          // A background thread does not keep the process alive if Stop is never called.
          _thread.IsBackground = true;
          _thread.Start();
        }
      }
    }

    /// <summary>
    /// stops monitoring thread, blocks until the monitoring thread is terminates.
    /// You shouldn't call this from your eventhandler since the thread will never
    /// terminate
    /// </summary>
    public void Stop()
    {
      lock (_threadLock)
      {
        var thread = _thread;
        if (thread != null)
        {
          _eventTerminate.Set();
          // Join runs while the lock is held. An event handler that calls Stop, or any other
          // locked member, on the monitor thread would therefore wait forever.
          thread.Join();
          _thread = null;
        }
      }
    }

    /// <summary>
    /// Gets a value indicating if monitoring thread is running
    /// </summary>
    /// <value>
    /// True if thread is running, otherwise false
    /// </value>
    public bool IsMonitoring
    {
      get { return _thread != null; }
    }

    /// <summary>
    /// Defaults to : <see cref="RegChangeNotifyFilter.Key"/> |
    /// <see cref="RegChangeNotifyFilter.Attribute"/> | <see cref="RegChangeNotifyFilter.Value"/> |
    /// <see cref="RegChangeNotifyFilter.Security"/>
    /// </summary>
    /// <exception cref="System.InvalidOperationException">if the monitoring thread is already running</exception>
    public RegChangeNotifyFilter RegChangeNotifyFilter
    {
      get { return _regFilter; }
      set
      {
        lock (_threadLock)
        {
          if (IsMonitoring)
          {
            throw new InvalidOperationException("Monitoring thread is already running");
          }

          _regFilter = value;
        }
      }
    }

    #endregion

    #region monitorign thread method

    /// <summary>
    /// this method wraps the actual thread procedure in a try/catch block and
    /// reports any exception through <see cref="OnError"/>
    /// </summary>
    private void MonitorThread()
    {
      try
      {
        ThreadLoop();
      }
      catch (Exception e)
      {
        OnError(e);
      }

      // This clears the thread field after an error so that IsMonitoring turns false and the key
      // list can be edited again.
      _thread = null;
    }

    private void ThreadLoop()
    {
      // Each pass registers a fresh one-shot notification per key. RegNotifyChangeKeyValue fires
      // once, so it must be re-armed after every wait.
      while (!_eventTerminate.WaitOne(0, true))
      {
        var handles = new List<WaitHandle>();
        // The terminate event is always at index 0, so Stop takes priority when it is signalled
        // together with a change.
        handles.Add(_eventTerminate);

        foreach (var registryKey in _registryKeyList)
        {
          var eventHandle = new AutoResetEvent(false);
          handles.Add(eventHandle);

          // Asynchronous notification that also covers subkeys. Any non-zero status ends the loop
          // through the Error event.
          int result = Advapi32.RegNotifyChangeKeyValue(registryKey.Handle, true, _regFilter,
            eventHandle.SafeWaitHandle, true);
          if (result != 0)
          {
            throw new Win32Exception(result);
          }
        }

        var handlesArray = handles.ToArray();

        // WaitAny accepts at most 64 handles, which with the terminate event allows 63 keys.
        int index = WaitHandle.WaitAny(handlesArray);
        if (handlesArray[index] != _eventTerminate)
        {
          OnRegChanged();
        }

        handles.Clear();
      }
    }
    #endregion

    #region onEvents

    protected virtual void OnRegChanged()
    {
      if (RegChanged != null)
      {
        RegChanged(this, null);
      }
    }

    protected virtual void OnError(Exception e)
    {
      Log.CallbackLogManager.Instance.Error(_source, "Failed to monitor registly keys ", e);
      if (Error != null)
      {
        Error(this, new ErrorEventArgs(e));
      }
    }
    #endregion

    #endregion
  }
}
