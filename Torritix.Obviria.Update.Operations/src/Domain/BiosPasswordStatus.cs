/*
 * Names three BIOS password states: None, Set and Unset.
 */
namespace Torritix.Obviria.Update.Operations.Domain
{
    public enum BiosPasswordStatus
    {
        None,
        Set,
        Unset,
    }
}
