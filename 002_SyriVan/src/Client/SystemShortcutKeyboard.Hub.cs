namespace SyriVan.Client;
// PLACEHOLDER: replaced by the viewer work.
sealed partial class SystemShortcutKeyboard
{
    sealed partial class Hub
    {
        internal bool Ready { get; private set; }
        void Run() { }
        nint Handle(int code, nint message, nint data) => 0;
    }
}
