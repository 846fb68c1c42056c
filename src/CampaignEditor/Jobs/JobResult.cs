/*
 * Outcome a job returns to its manager; an exception here is collected for Wait unless
 * HandleException is set.
 */
using System;

namespace CampaignEditor.Jobs
{
    public class JobResult
    {
        public Exception Exception { get; set; }
        public bool HasException { get { return this.Exception != null; } }
        public bool HandleException { get; set; } // ハンドルされたExceptionはJobManagerで収集しない
    }
    public class JobResult<TResult> : JobResult, IJobResult<TResult>
    {
        public TResult Result { get; set; }
    }

}
