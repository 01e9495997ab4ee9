using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SonicMateMobileTest.Platforms.Android.UsbSonicSenseHead;
using SonicMateMobileTest.Services;

namespace SonicMateMobileTest
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                 {
                     fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                     fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                 });

#if ANDROID
            builder.Services.AddSingleton<IUSBSonicSenseHead, UsbSonicSenseHead>();
#endif

            return builder.Build();
        }
    }
}
