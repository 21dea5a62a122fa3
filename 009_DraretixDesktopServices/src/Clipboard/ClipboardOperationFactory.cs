/*
 * Picks the clipboard backend once, when the factory is constructed. It uses the keyed "native"
 * backend if the TextCopy clipboard can be read and the "in-file" backend otherwise, and Current
 * returns that same instance each time.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Draretix.Desktop.Services.Clipboard;

public class ClipboardOperationFactory
{
    private IClipboardOperation _current;

    public ClipboardOperationFactory(IServiceProvider serviceProvider)
    {
        if (TextCopyHelper.CanRun()) {
            _current = serviceProvider.GetRequiredKeyedService<IClipboardOperation>("native");

            return;
        }

        _current = serviceProvider.GetRequiredKeyedService<IClipboardOperation>("in-file");
    }

    public IClipboardOperation Current()
    {
        return _current;
    }
}
