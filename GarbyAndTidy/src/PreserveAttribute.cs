/*
 * Empty marker attribute, applied as [Preserve] to types such as LinkerPreserve.
 */
namespace GarbyAndTidy
{
    public class PreserveAttribute : System.Attribute
    {
        public PreserveAttribute()
        {
        }
    }
}
