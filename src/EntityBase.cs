/*
 * Base for the media library's Entity Framework entities: each one is bound at construction to the
 * context in MediaLibrary.ActiveContext and reaches it through Context, which first runs the
 * owning library's VerifyAccess. Setting IsDeleted to true on an attached, keyed entity looks up
 * its state entry and passes it to RemoveDependentEntitiesFromContext. There,
 * OnRemovingDependentEntitiesFromContext accepts only the entity's own entry before the
 * OnRemoveDependentEntitiesFromContext hook, empty here, lets subclasses remove related entities.
 * RemoveFromContext deletes an entry, accepts the change if the entry is still tracked, and then
 * sets IsDeleted.
 */
using System;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data;

namespace Ellemex.MediaLibrary
{
    public abstract class EntityBase : EntityObject, IReferentialIntegritySupport
    {
        /// <summary>
        /// Captured once in the constructor and never reassigned, so an entity created while no
        /// context is active throws from Context and InternalContext on every access.
        /// </summary>
        private readonly Entities context;

        private bool isDeleted;

        protected EntityBase()
        {
            this.context = MediaLibrary.ActiveContext;
        }

        public Entities Context
        {
            get
            {
                if (this.context == null)
                {
                    throw new InvalidOperationException("Context not set.");
                }
                this.context.MediaLibrary.VerifyAccess();
                return this.context;
            }
        }

        public MediaLibrary MediaLibrary
        {
            get { return this.Context.MediaLibrary; }
        }

        public bool IsDeleted
        {
            get { return this.isDeleted; }
            set
            {
                // Only a real change does anything, so setting true while already true does not
                // run the dependent removal again.
                if (this.isDeleted != value)
                {
                    this.isDeleted = value;
                    if (value && (this.EntityState != EntityState.Detached) && (this.EntityKey != null))
                    {
                        ObjectStateEntry stateEntry;
                        if (this.Context.ObjectStateManager.TryGetObjectStateEntry(this.EntityKey, out stateEntry))
                        {
                            this.RemoveDependentEntitiesFromContext(stateEntry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same null check as Context, but it skips the library's VerifyAccess call.
        /// </summary>
        protected Entities InternalContext
        {
            get
            {
                if (this.context == null)
                {
                    throw new InvalidOperationException("Context not set.");
                }
                return this.context;
            }
        }

        public void RemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry)
        {
            if (this.OnRemovingDependentEntitiesFromContext(stateEntry))
            {
                this.OnRemoveDependentEntitiesFromContext(stateEntry);
            }
        }

        public static void RemoveFromContext(ObjectStateEntry stateEntry)
        {
            if (stateEntry != null)
            {
                EntityBase entity = stateEntry.Entity as EntityBase;

                stateEntry.Delete();
                // Deleting an Added entry detaches it outright; otherwise the entry is left as
                // Deleted, and AcceptChanges then detaches it.
                if (stateEntry.State != EntityState.Detached)
                {
                    stateEntry.AcceptChanges();
                }

                if (entity != null)
                {
                    entity.IsDeleted = true;
                }
            }
        }

        public void RemoveFromContext()
        {
            if (this.EntityKey == null)
            {
                return;
            }

            RemoveFromContext(this.Context.ObjectStateManager.GetObjectStateEntry(this.EntityKey));
        }

        protected override void OnPropertyChanging(string property)
        {
            base.OnPropertyChanging(property);
        }

        /// <summary>
        /// Unless DEBUG is defined, calls to this method are dropped, so in other builds it checks
        /// nothing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void VerifyAccess()
        {
            if (this.Context == null)
            {
                throw new InvalidOperationException("Context not set.");
            }
        }

        public bool IsObjectAlive
        {
            get
            {
                // Bitwise test: Added, Unchanged or Modified with a key gives true; Detached or
                // Deleted gives false.
                return (this.EntityKey != null) && ((this.EntityState & (EntityState.Detached | EntityState.Deleted)) == 0);
            }
        }

        protected virtual bool OnRemovingDependentEntitiesFromContext(ObjectStateEntry stateEntry)
        {
            if (stateEntry == null)
            {
                throw new ArgumentNullException("stateEntry");
            }

            // EntityKey equality compares key values, so the dependent hook runs only for this
            // entity's own entry.
            return this.EntityKey == stateEntry.EntityKey;
        }

        protected virtual void OnRemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry)
        {
        }
    }
}
