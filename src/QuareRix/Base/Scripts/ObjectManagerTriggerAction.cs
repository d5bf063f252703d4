/*
 * Declares an empty subclass that adds no members to its base.
 */
namespace QuareRix.Base.Scripts
{
    public class ObjectManagerTriggerAction : WrappedObjectManagerTriggerAction
    {
    }
}
