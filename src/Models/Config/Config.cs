/*
 * Settings stored as JSON in the file that ConfigurationFile creates and reads; apiToken is seeded
 * from Program.password.
 */
namespace GardaRio.Models.Config
{
    public class Config
    {
        public string _comment { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string apiToken { get; set; }
    }
}
