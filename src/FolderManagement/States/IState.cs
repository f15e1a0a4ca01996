/*
 * Contract every folder persistence state implements: saving, plus remove and supersede
 * transitions.
 */
namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal interface IState
    {
        void Save(MediaLibrary mediaLibrary);

        bool Remove();

        bool Supersede();
    }
}
