namespace ZalmeVan.Essentials.Core.DI {
    /// <summary>
    /// Per-type sequence numbers, keyed by the model type and optionally by a custom sequence name
    /// under that type.
    /// </summary>
    public interface ISequenceIdGenerator {
        /// <summary>
        ///     Retrieve the next unique [long] value for the given model type.
        /// </summary>
        /// <typeparam name="T">The model type whose sequence is used.</typeparam>
        /// <param name="customSequence">
        ///     Optional name of a custom sequence for this model type.
        /// </param>
        /// <returns>The next SequenceId in the sequence for this model type.</returns>
        long GetNextByService<T>(string customSequence = null);

        /// <summary>
        ///     Retrieve the next unique [int] value for the given model type.
        /// </summary>
        /// <typeparam name="T">The model type whose sequence is used.</typeparam>
        /// <param name="customSequence">
        ///     Optional name of a custom sequence for this model type.
        /// </param>
        /// <returns>The next SequenceId in the sequence for this model type.</returns>
        int GetNextIntByService<T>(string customSequence = null);

        /// <summary>
        ///     Reassign a sequence id to a new type without losing reference to the existing sequence.
        /// </summary>
        /// <typeparam name="OldType">The type to be replaced.</typeparam>
        /// <typeparam name="NewType">The type to replace the old type reference with.</typeparam>
        /// <returns>The success status.</returns>
        bool PatchKeyByService<OldType, NewType>();

        /// <summary>
        ///     Reassign a sequence id to a new type without losing reference to the existing sequence.
        /// </summary>
        /// <param name="oldTypeName">The type name to be replaced.</param>
        /// <param name="newTypeName">The type name to replace the old type reference with.</param>
        /// <returns>The success status.</returns>
        bool PatchKeyByService(string oldTypeName, string newTypeName);

        /// <summary>
        /// Moves the sequence back by one step and returns the resulting value, for a number that
        /// was taken but not used.
        /// </summary>
        long SetPreviousByService<T>(string customSequence = null);

        /// <summary>
        /// Sets the sequence to an explicit value, for example to line it up with data already in a
        /// table.
        /// </summary>
        void SetCustomByService<T>(long customValue, string customSequence = null);

        /// <summary>
        /// Resets the sequence of T, or only the named custom sequence when one is given.
        /// </summary>
        void ResetByService<T>(string customSequence = null);
    }
}
