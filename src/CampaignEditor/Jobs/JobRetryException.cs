/*
 * Thrown from a job to have the manager run it again until RetryMaxCount retries, then either
 * record the error or cancel the manager.
 */
using System;
namespace CampaignEditor.Jobs
{
    public class JobRetryException : Exception
    {
        public JobRetryException() : base() { }
        public JobRetryException(string message) : base(message) { }
        public JobRetryException(string message, Exception innerException) : base(message, innerException) { }
        public bool ThrowJobManagerCancelExceptionIfRetryMax { get; set; }
        public int RetryMaxCount { get; set; }
    }
}
