/*
 * A job throws this to cancel its whole manager, which rethrows the first one.
 */
using System;
namespace CampaignEditor.Jobs
{
    public class JobManagerCancelException : Exception
    {
        public JobManagerCancelException() : base() { }
        public JobManagerCancelException(string message, Exception innerException) : base(message, innerException) { }
    }
}
