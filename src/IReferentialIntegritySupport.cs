/*
 * Contract for removing an entity, and the dependents reached from an ObjectStateEntry, from the
 * context.
 */
using System.Data.Entity.Core.Objects;

namespace Ellemex.MediaLibrary
{
    internal interface IReferentialIntegritySupport
    {
        void RemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry);
        void RemoveFromContext();
    }
}
