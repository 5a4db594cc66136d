/*
 * A Quartz job that, each time it fires, calls the service's OnTimedEvent with a null sender and
 * null arguments.
 */
using log4net;
using log4net.Config;
using Quartz;
using System.Threading.Tasks;

namespace QuartzJobs
{
    internal class ScheduledJob : IJob
    {
        public async Task Execute(IJobExecutionContext e)
        {
            WindowsService_WELRATIX.Service_WELRATIX_Import.OnTimedEvent(null, null);
        }
    }
}
