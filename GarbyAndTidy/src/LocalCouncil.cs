/*
 * Plain data holder for a local council whose display text is its name. The two-argument
 * constructor copies the given id into both Id and RefId.
 */
namespace GarbyAndTidy
{
    public class LocalCouncil
    {
        public LocalCouncil()
        { }

        public LocalCouncil(int id, string name)
        {
            Name = name;
            Id = id;
            RefId = id;
        }

        public virtual int Id { get; set; }
        public virtual int RefId { get; set; }
        public virtual string Name { get; set; }
        public virtual string Region { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
