/*
 * Plain data holder for a street, tied to a locality by LocalityId. The two-argument constructor
 * copies id into both Id and RefId, and ToString returns Name.
 */
namespace GarbyAndTidy
{
    public class Street
    {
        public Street()
        { }

        public virtual int Id { get; set; }
        public virtual int RefId { get; set; }
        public virtual string Name { get; set; }
        public virtual int LocalityId { get; set; }

        public Street(int id, string name)
        {
            Name = name;
            Id = id;
            RefId = id;
        }
        public override string ToString()
        {
            return Name;
        }
    }
}
