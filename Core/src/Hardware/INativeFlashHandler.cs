/*
 * Flashing steps, each returning a bool for success, while progress and messages come back through
 * the callbacks.
 */
namespace Core.Hardware
{
    public interface INativeFlashHandler
    {
        bool InitializeBootloader(string comPort, Action<string> onMessage, Action<string> onError);
        bool FlashFirmware(string firmwareFilePath, Action<int> onProgress, Action<string> onMessage);
        bool CloseBootloader();
    }
}
