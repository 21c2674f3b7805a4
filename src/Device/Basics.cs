namespace Basics
{
    /// <summary>
    /// The company a licence is issued to.
    /// </summary>
    public class Company
    {
        public static readonly Company Unknown = new Company("Unknown");

        public Company(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
