namespace ZalmeVan.Essentials.Core.Logging.Abstract {
    /// <summary>
    /// Wraps a concrete logging library so that ILoggingService can work without knowing which one
    /// is used.
    /// </summary>
    public interface ILogger {
        /// <summary>
        ///     Handles complete configuration of a given logger.
        /// </summary>
        /// <typeparam name="T">
        ///     An injected type that must be handled in the configuration method.  Note that this can be the logger
        ///     implementation itself or it can be a configuration object of some type - it is up to the programmer to implement
        ///     intended behavior.
        /// </typeparam>
        /// <param name="configuration">Populated instance of T to facilitate the correct configuration action.</param>
        void Configure<T>(T configuration);

        /// <summary>
        ///     Obtain an instance of an underlying logger implementation (typically a third-party resource) to support direct
        ///     interaction with the logger resource.
        /// </summary>
        /// <typeparam name="T">The expected type of the returned logging instance.</typeparam>
        /// <returns>The logging instance cast as type T.</returns>
        T GetLoggingInstance<T>();
    }
}
