/*
 * Holds three public string fields named for a file in processing, done and in error; the class
 * has no methods of its own.
 */
#define TRACE
using System.ServiceProcess;
using Quartz;
using Quartz.Impl;
using log4net.Repository.Hierarchy;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace WindowsService_WELRATIX
{
    public class ImportFiles
    {
        public string processingFileName;
        public string doneFileName;
        public string errorFileName;


    }
}
