/*
 * Stand-in for the vendor type of the device API: the id that the native player is given.
 */
namespace API
{
    public class Vendor
    {
        public static readonly Vendor Unknown = new Vendor(0);

        public Vendor(int id)
        {
            Id = id;
        }

        public int Id { get; private set; }
    }
}
