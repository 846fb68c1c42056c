/*
 * Keeps a job manager's option as set by Init, and replaces it with a new default JobManagerOption
 * the first time it is read while still null.
 */
namespace CampaignEditor.Jobs
{
    public abstract class JobManagerBase
    {
        private JobManagerOption _option;

        internal void Init(JobManagerOption option = null)
        {
            _option = option;
        }

        protected JobManagerOption option
        {
            get
            {
                return _option = _option ?? new JobManagerOption();
            }
        }
    }
}
