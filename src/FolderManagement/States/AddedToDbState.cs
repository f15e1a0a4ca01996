/*
 * State for a freshly added record; it overrides nothing, so it behaves like LoadedFromDbState.
 */
namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal class AddedToDbState : LoadedFromDbState
    {
        public AddedToDbState(IStateSource source)
            : base(source)
        {
        }
    }
}
