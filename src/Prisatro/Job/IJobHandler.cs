namespace Prisatro.Job
{
    /// <summary>
    /// Runs the steps of one job namespace; JobHandler calls it with the step's local name and
    /// attributes.
    /// </summary>
    public interface IJobHandler
    {
        void ExecuteJob(string name, JobAttributes attributes);
    }
}
