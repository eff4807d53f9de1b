/*
 * Response holding the admin PUK, admin PIN and time admin PIN as strings.
 */
namespace GardaRio.Models.Responses
{
    public class TseCredentials
    {
        public string AdminPuk { get; set; }
        public string AdminPin { get; set; }
        public string TimeAdminPin { get; set; }
    }
}
