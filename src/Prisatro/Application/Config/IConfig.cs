namespace Prisatro.Application.Config
{
    /// <summary>
    /// Key/value configuration. A missing key may give null or throw KeyNotFoundException.
    /// </summary>
    public interface IConfig
    {
        string Get(string key);

        void Set(string key, string value);
    }
}
