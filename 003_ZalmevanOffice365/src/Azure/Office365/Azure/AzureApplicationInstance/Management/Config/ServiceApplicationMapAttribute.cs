namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config
{
    using Zalmevan.Office365.PersistentObjects;
    using System;

    /// <summary>
    /// The service application map attribute.
    /// </summary>
    public class ServiceApplicationMapAttribute : Attribute
    {
        // This attribute will be placed on each class that is to be defined as an application
        /// <summary>
        /// Gets or sets the _app name.
        /// </summary>
        public ServiceApplicationName _appName;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceApplicationMapAttribute"/> class.
        /// </summary>
        /// <param name="appName">
        /// The app name.
        /// </param>
        public ServiceApplicationMapAttribute(ServiceApplicationName appName)
        {
            // Stored in a public field that reflection reads to link a class to its service
            // application.
            this._appName = appName;
        }
    }
}
