namespace DeviceManager.WPF.Entities.User
{
    /// <summary>
    /// A user of the device manager, as the security service's AuthenticateUser endpoint returns it
    /// (JSON in Newtonsoft's default form; the password is never part of it).
    /// </summary>
    public class User
    {
        /// <summary>
        /// The user's id on the portal; passed as the log user id of portal calls.
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// The user's first name.
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// The user's last name.
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// The e-mail address the user logs in with.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// The type of the user (3 and 4 may print barcodes).
        /// </summary>
        public int UserTypeID { get; set; }

        /// <summary>
        /// The company the user belongs to.
        /// </summary>
        public Company Company { get; set; }
    }

    /// <summary>
    /// The company a user belongs to, as part of the user the security service returns.
    /// </summary>
    public class Company
    {
        /// <summary>
        /// The company's id on the portal.
        /// </summary>
        public int CompanyID { get; set; }

        /// <summary>
        /// The type of the company (4 is a manufacturer).
        /// </summary>
        public int CompanyTypeID { get; set; }

        /// <summary>
        /// The company's name.
        /// </summary>
        public string Name { get; set; }
    }
}
