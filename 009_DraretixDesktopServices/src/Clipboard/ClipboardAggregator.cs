/*
 * Copies selected exchanges from an archive to the clipboard as serialized text and pastes that
 * text back into a directory archive. Copy takes the first settings value and turns its copy
 * setting into a policy enforcer. The clipboard manager builds a payload under that policy, and
 * the payload is serialized and written through the clipboard operation. CanPaste first asks the
 * backend for a cheap byte-prefix check, and reads and parses the full text only when that check
 * returns null. Paste parses the clipboard text and hands the payload to the operation manager,
 * together with a writer rooted at the manager's working directory.
 */
using System.Reactive.Linq;
using Draretix.Clipboard;
using Draretix.Desktop.Services.Models;
using Draretix.Readers;

namespace Draretix.Desktop.Services.Clipboard;

public class ClipboardAggregator
{
    private readonly ClipboardManager _clipboardManager;
    private readonly IObservable<DraretixSettingsHolder> _settingHolder;
    private readonly IClipboardOperation _clipboardOperation;

    public ClipboardAggregator(
        ClipboardManager clipboardManager,
        IObservable<DraretixSettingsHolder> settingHolder,
        IClipboardOperation clipboardOperation)
    {
        _clipboardManager = clipboardManager;
        _settingHolder = settingHolder;
        _clipboardOperation = clipboardOperation;
    }

    public async Task Copy(IEnumerable<int> exchangeIds, IArchiveReader archiveReader)
    {
        // Waits for the first settings value, so a settings stream that already holds a value
        // answers at once.
        var settings = await _settingHolder.FirstAsync();

        // A missing copy setting falls back to the defaults of a fresh CopySetting.
        var copyPolicyEnforcer = CreateFrom(settings.CopySetting ?? new CopySetting());

        var copyPayload = await _clipboardManager.Copy(exchangeIds, archiveReader, copyPolicyEnforcer);

        var serializedPayload = CopyPayloadSerializer.Serialize(copyPayload);

        await _clipboardOperation.SetText(serializedPayload);
    }

    public async Task<bool> CanPaste()
    {
        // The result is a nullable bool: true or false is a definite answer, and null means the
        // backend could not check the prefix cheaply.
        var startsWithPayload = await _clipboardOperation.DoesClipboardTextStartsWith(CopyPayloadSerializer.StartConstantBytes);

        if (startsWithPayload == false)
            return false;

        // This is compared with true explicitly so that a null result falls through to the full
        // read below.
        if (startsWithPayload == true)
            return true;

        // The full text is read and parsed only for a null prefix answer, such as TextCopy on a
        // non-Windows system.
        var text = await _clipboardOperation.TryGetText();

        if (string.IsNullOrWhiteSpace(text))
            return false;

        return CopyPayloadSerializer.TryDeserialize(text, out _);
    }

    public async Task Paste(
        FileContentOperationManager operationManager,
        DirectoryArchiveReader archiveReader)
    {
        var text = await _clipboardOperation.TryGetText();

        // Null text or text that is not a payload ends the paste quietly, without creating a
        // writer.
        if (!CopyPayloadSerializer.TryDeserialize(text, out var copyPayload))
            return;

        var archiveWriter = new Writers.DirectoryArchiveWriter(
            operationManager.State.WorkingDirectory);

        await operationManager.InternalPaste(_clipboardManager, archiveReader, archiveWriter, copyPayload);
    }

    private static CopyPolicyEnforcer CreateFrom(CopySetting copySetting)
    {
        var copyOptionType = copySetting.InMemoryCopy ? CopyOptionType.InMemory : CopyOptionType.InArchive;

        long? maxLength;

        // With LimitMaxSize off, any MaxLength is ignored. For example, false with a MaxLength of
        // 1000 gives null, so the policy has no size cap.
        if (!copySetting.LimitMaxSize)
        {
            maxLength = null;
        }
        else
        {
            maxLength = copySetting.MaxLength;
        }

        // Only the option type and the size cap come from settings; the third and fourth arguments
        // are always null and true.
        var copyPolicy = new CopyPolicy(copyOptionType, maxLength, null, true);

        var copyPolicyEnforcer = new CopyPolicyEnforcer(copyPolicy);
        return copyPolicyEnforcer;
    }
}
