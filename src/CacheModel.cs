/*
 * Plain settings holders that StorageModel serializes to JSON: CacheModel carries map toggles,
 * account, API address, beacon options and saved logins, and LoginDetails pairs a username with a
 * password.
 */
using System.Collections.Generic;

namespace GPSTracking
{
    public class CacheModel
    {
        /// <summary>
        /// Only four members get non-default values here; Logins starts null, so callers must
        /// create the list before adding to it.
        /// </summary>
        public CacheModel()
        {
            IsBleTag = true;
            BleMode = 0;
            PowerMode = 0;
            Timeout=10;
        }

        public FollowEnum Follow { get; set; }
        public bool Satellite { get; set; }
        public bool Traffic { get; set; }
        public bool Route { get; set; }
        public bool Fences { get; set; }
        public int PushSettings { get; set; }
        public AccountObj Account { get; set; }
        public string ApiUrl { get; set; }
        public string UID { get; set; }
        public int MapIconZoom { get; set; }
        public bool IsBleTag { get; set; }
        public int BleMode { get; set; }
        public int PowerMode { get; set; }
        public bool AppSettings { get; set; }
        public double Timeout { get; set; }

        public List<LoginDetails> Logins { get; set; }
    }

    public class LoginDetails
    {
        public LoginDetails() { }
        public LoginDetails(string User, string Pwd)
        {
            Username = User;
            Password = Pwd;
        }
        public string AccountName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Returns Username, so a list showing LoginDetails objects shows the username; it returns
        /// null when Username was never set.
        /// </summary>
        public override string ToString()
        {
            return Username;
        }
    }
}
