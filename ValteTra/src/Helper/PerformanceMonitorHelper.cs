/*
 * Computes CPU usage for the whole system and for one process over the interval between successive
 * CalcUsage calls. Each call reads system times (GetSystemTimes) and the process's times
 * (GetProcessTimes), then stores them as the baseline for the next call. The first successful call
 * only records that baseline and returns true with both percentages at zero. A failed call returns
 * false and leaves the baseline alone, so the next success covers the longer interval.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using ValteTra.NativeCode;
using System;

namespace ValteTra.Helper
{
    public struct CpuUsageInfo
    {
        /// <summary>
        /// Both values are percentages from 0 to 100. ProcessCpuUsage is measured against all
        /// processors together, not against one core.
        /// </summary>
        public double SystemCpuUsage;
        public double ProcessCpuUsage;
        public CpuUsageInfo(double system, double process)
        {
            SystemCpuUsage = system;
            ProcessCpuUsage = process;
        }
    }

    public class PerformanceMonitorHelper
    {
        private FILETIME _prevSysKernel;
        private FILETIME _prevSysUser;
        private FILETIME _prevSysIdle;
        private FILETIME _prevProcessKernel;
        private FILETIME _prevProcessUser;

        private bool _isFirstRun;
        private int _pid;

        /// <summary>
        /// Only positive ids are accepted. A pid that later vanishes makes CalcUsage return false
        /// instead of throwing.
        /// </summary>
        public PerformanceMonitorHelper(int pid)
        {
            if (pid <= 0)
            {
                throw new ArgumentException("pid is not valid");
            }
            _pid = pid;
            _isFirstRun = true;
            _prevSysUser.dwHighDateTime = 0;
            _prevSysUser.dwLowDateTime = 0;

            _prevSysKernel.dwHighDateTime = 0;
            _prevSysKernel.dwLowDateTime = 0;

            _prevSysIdle.dwHighDateTime = 0;
            _prevSysIdle.dwLowDateTime = 0;

            _prevProcessKernel.dwHighDateTime = 0;
            _prevProcessKernel.dwLowDateTime = 0;

            _prevProcessUser.dwHighDateTime = 0;
            _prevProcessUser.dwLowDateTime = 0;

        }

        /// <summary>
        /// Returns true with zero percentages on the first success, or when the system time did not
        /// advance.
        /// </summary>
        public bool CalcUsage(out CpuUsageInfo result)
        {
            result = new CpuUsageInfo();
            FILETIME sysIdle;
            FILETIME SysUser;
            FILETIME SysKernel;

            FILETIME ProcessCreationTime;
            FILETIME ProcessExitTime;
            FILETIME ProcessKernelTime;
            FILETIME ProcessUserTime;

            Process process = ProcessHelper.GetProcessById(_pid);
            if (null == process)
            {
                return false;
            }
            
            if (!Kernel32.GetSystemTimes(out sysIdle, out SysKernel, out SysUser))
            {
                return false;
            }

            if (!Kernel32.GetProcessTimes(process.Handle, out ProcessCreationTime, out ProcessExitTime, out ProcessKernelTime, out ProcessUserTime))
            {
                return false;
            }

            if (!_isFirstRun)
            {
                // The kernel time from GetSystemTimes includes idle time, so busy time is sys
                // minus idle. For example, sys 1000 and idle 600 give 40% system usage. A process
                // kernel+user delta of 100 then gives 10%.
                ulong sys = SubtractTimes(SysKernel, _prevSysKernel) + SubtractTimes(SysUser, _prevSysUser);
                ulong idle = SubtractTimes(sysIdle, _prevSysIdle);

                ulong kernel = SubtractTimes(ProcessKernelTime, _prevProcessKernel);
                ulong user = SubtractTimes(ProcessUserTime, _prevProcessUser);

                ulong total = kernel + user;

                // Guards the division when no ticks have elapsed. The result then stays at zero.
                if (sys != 0)
                {
                    result.SystemCpuUsage = 100.0 * (sys - idle) / sys;
                    result.ProcessCpuUsage = 100.0 * total / sys;
                }
            }

            _prevSysKernel = SysKernel;
            _prevSysUser = SysUser;
            _prevSysIdle = sysIdle;
            _prevProcessKernel = ProcessKernelTime;
            _prevProcessUser = ProcessUserTime;
            _isFirstRun = false;

            return true;
        }

        private ulong SubtractTimes(FILETIME a, FILETIME b)
        {
            // Joins the two 32-bit halves into 64-bit ticks of 100 ns. The halves are cast through
            // uint because FILETIME stores them as signed int, and sign extension would corrupt
            // the value.
            ulong aInt = (((ulong)(uint)a.dwHighDateTime) << 32) | ((ulong)(uint)a.dwLowDateTime);
            ulong bInt = (((ulong)(uint)b.dwHighDateTime) << 32) | ((ulong)(uint)b.dwLowDateTime);
            return aInt - bInt;
        }
    }
}
