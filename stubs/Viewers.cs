// Stand-ins for the host viewer's interfaces, which the native host program hands in: only the members
// that this layer calls. Compiled on every platform.
namespace DesignReview
{
    public interface IECompositeViewer
    {
        void ExecuteCommand(string commandId);
    }

    public interface IAdDwfViewer
    {
        void ExecuteCommand(string commandId);

        void OpenDocument(string path);
    }
}
