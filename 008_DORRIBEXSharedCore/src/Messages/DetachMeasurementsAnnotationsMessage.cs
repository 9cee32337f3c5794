/*
 * Messenger message that carries one MeasurementMetadata whose annotations should be detached. The
 * static publish helper sends it through a messenger resolved once from the IoC container.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.Messages
{
    public class DetachMeasurementsAnnotationsMessage : MvxMessage
    {
        private static readonly IMvxMessenger MvxMessenger;
        /// <summary>
        /// Resolved once when the type is first used, so IMvxMessenger must be registered before
        /// any message of this type is created or published.
        /// </summary>
        static DetachMeasurementsAnnotationsMessage()
        {
            MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            
        }

        public DetachMeasurementsAnnotationsMessage(object sender, MeasurementMetadata measurementMetadata) : base(sender)
        {
            MeasurementMetadata = measurementMetadata;
        }

        public MeasurementMetadata MeasurementMetadata { get; }

        public static void PublishDetachMeasurementsAnnotationsMessage(object sender, MeasurementMetadata measurementMetadata)
        {
            MvxMessenger.Publish(new DetachMeasurementsAnnotationsMessage(sender, measurementMetadata));
        }
    }
}
