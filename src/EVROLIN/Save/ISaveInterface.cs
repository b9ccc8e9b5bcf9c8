namespace EVROLIN.Save
{
    /// <summary>A part of the game that writes its state to a save data.</summary>
    public interface ISaveInterface<T>
    {
        /// <summary>
        /// Fills the given object in place, just before the save is written.
        /// </summary>
        void WriteToSaveData(T saveData);
    }
}
