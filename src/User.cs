/*
 * A plain string holder for sign-in settings: user_name, two password fields, API_URL and
 * directory_id.
 */
using System;

namespace RenneVex
{
    public class User
    {
        public String user_name { get; set; }
        public String password_aes { get; set; }
        public String password { get; set; }
        public String API_URL { get; set; }
        public String directory_id { get; set; }
    }
}
