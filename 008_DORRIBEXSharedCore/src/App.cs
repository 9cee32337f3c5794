using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core
{
    /// <summary>
    /// The application every app's Setup creates. Initialize registers the core's own services that the
    /// view models resolve. Each registration is lazy: the objects are built on first resolve, after the
    /// app's Setup has registered the platform services (ISaveAndLoad, IProjectService, text provider ...).
    /// No app start is registered: each MainWindow builds its own <typeparamref name="TViewModel"/>.
    /// </summary>
    public class App<TViewModel> : MvxApplication where TViewModel : IMvxViewModel
    {
        public override void Initialize()
        {
            var ioc = Mvx.IoCProvider;

            ioc.LazyConstructAndRegisterSingleton<INASService, NASService>();
            ioc.LazyConstructAndRegisterSingleton<IPingService, PingService>();
            ioc.LazyConstructAndRegisterSingleton<IBluetoothHandlerService, BluetoothHandlerService>();
            ioc.LazyConstructAndRegisterSingleton<IVisibleParametersService, VisibleParametersService>();
            ioc.LazyConstructAndRegisterSingleton<IOpenMeasurementDialogService, OpenMeasurementDialogService>();
            ioc.LazyConstructAndRegisterSingleton<IUiAccessibilityService, UiAccessibilityService>();
            ioc.LazyConstructAndRegisterSingleton<IUnattachedAnnotationService, UnattachedAnnotationService>();
            ioc.LazyConstructAndRegisterSingleton<IAnnotationService, AnnotationService>();
            ioc.LazyConstructAndRegisterSingleton<IParameterSelectionService, ParameterSelectionService>();
            ioc.LazyConstructAndRegisterSingleton<IFFTService, FFTService>();
            ioc.LazyConstructAndRegisterSingleton<IIxvolioService, IxvolioService>();
            ioc.LazyConstructAndRegisterSingleton<IInputStatusService, InputStatusService>();
            ioc.LazyConstructAndRegisterSingleton<IInstantaneousBarService, InstantaneousBarService>();
            ioc.LazyConstructAndRegisterSingleton<IDebugService, DebugService>();

            // Building Acoustics and EnviroNoise flavours; the app's project service decides which
            // one stands behind the core interfaces.
            ioc.LazyConstructAndRegisterSingleton<IBaImportService, BaImportService>();
            ioc.LazyConstructAndRegisterSingleton<IBaUploadService, BaUploadService>();
            ioc.LazyConstructAndRegisterSingleton<Ba.Services.IMarkerService, Ba.Services.MarkerService>();
            ioc.LazyConstructAndRegisterSingleton<Ba.Services.ISetupTemplateService, Ba.Services.SetupTemplateService>();
            ioc.LazyConstructAndRegisterSingleton<IEnvImportService, EnvImportService>();
            // Only an EnviroNoise project service can back the EnviroNoise upload service; elsewhere it resolves to
            // none, which the EnviroNoise marker service takes as an app without uploads.
            ioc.RegisterSingleton<IEnvUploadService>(() => IsEnv(ioc) ? ioc.IoCConstruct<EnvUploadService>() : null);
            ioc.LazyConstructAndRegisterSingleton<IEnvMultiProjectService, EnvMultiProjectService>();
            ioc.LazyConstructAndRegisterSingleton<EnviroNoise.Services.IMarkerService, EnviroNoise.Services.MarkerService>();
            ioc.LazyConstructAndRegisterSingleton<EnviroNoise.Services.ISetupTemplateService, EnviroNoise.Services.SetupTemplateService>();

            ioc.RegisterSingleton<IImportService>(() => IsBa(ioc) ? ioc.Resolve<IBaImportService>()
                : IsEnv(ioc) ? ioc.Resolve<IEnvImportService>() : ioc.IoCConstruct<ImportService>());
            ioc.RegisterSingleton<IUploadService>(() => IsBa(ioc) ? ioc.Resolve<IBaUploadService>()
                : IsEnv(ioc) ? ioc.Resolve<IEnvUploadService>() : ioc.IoCConstruct<UploadService>());
            ioc.RegisterSingleton<IMeasureToolbarService>(() => IsBa(ioc) ? ioc.IoCConstruct<BaMeasureToolbarService>()
                : IsEnv(ioc) ? ioc.IoCConstruct<EnvMeasureToolbarService>() : ioc.IoCConstruct<MeasureToolbarService>());
        }

        private static bool IsBa(IMvxIoCProvider ioc) => ioc.TryResolve<IProjectService>(out var p) && p is IBaProjectService;

        private static bool IsEnv(IMvxIoCProvider ioc) => ioc.TryResolve<IProjectService>(out var p) && p is IEnvProjectService;
    }
}
