// Stand-in for the library's hidden string table (Guard.ae). The real table is not part of these
// sources and is not decoded here: every id reads as null, so the licence check finds no licence.
namespace Service.Data
{
    internal static class Guard
    {
        public static string ae(int id)
        {
            return null;
        }
    }
}
