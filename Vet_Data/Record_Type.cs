namespace Vet_Data
{
    /// <summary>
    /// Record3 files store these by value; reordering changes the meaning of saved data.
    /// </summary>
    public enum Record_Type // uses to specify what data format for the record struct
    {
        Empty,
        SpO2_Only,
        BP_Only,
        SpO2_and_BP
    }//Record_Type
}
