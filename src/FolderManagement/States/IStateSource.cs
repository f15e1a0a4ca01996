/*
 * Object driven by its current IState; states call back its Save and Remove.
 */
namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal interface IStateSource
    {
        IState CurrentState { get; set; }

        void Save(MediaLibrary mediaLibrary);

        bool Remove(MediaLibrary mediaLibrary);
    }
}
