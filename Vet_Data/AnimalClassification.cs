/*
 * Names the two animal size classes that a reading can be tagged with.
 */
namespace Vet_Data
{
    public enum AnimalClassification
    {
        Small,
        Large
    }
}
