/*
 * Converts points and line thicknesses between WPF device-independent units and physical device
 * pixels. It uses the transforms of the composition target that hosts a given root visual. The
 * target is fetched again on every call, so the root must be connected to a presentation source
 * whenever a method runs.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace calbelor.common.UiUtils
{
    /// <summary>
    /// WPFのピクセルサイズをデバイスのピクセルサイズに変換する
    /// </summary>
    public sealed class PixelScaleTransformer
    {
        /// <summary>
        /// Visual whose PresentationSource supplies the transforms. It is set once in the
        /// constructor.
        /// </summary>
        Visual _root;
        public PixelScaleTransformer(Visual root)
        {
            _root = root;
        }
        /// <summary>
        /// ディバイスから、WPFへ
        /// </summary>
        /// <param name="devicePt"></param>
        /// <returns></returns>
        public System.Windows.Point DeviceToWpf(System.Windows.Point devicePt)
        {
            // Example: at 144 DPI the transform scales by 1/1.5, so device point (150,300) becomes
            // (100,200).
            var source = GetCompositionTarget();
            return source.TransformFromDevice.Transform(devicePt);
        }
        /// <summary>
        /// WPFから、ディバイスへ
        /// </summary>
        /// <param name="wpfPt"></param>
        /// <returns></returns>
        public System.Windows.Point WpfToDevice(System.Windows.Point wpfPt)
        {
            var source = GetCompositionTarget();
            return source.TransformToDevice.Transform(wpfPt);
        }

        /// <summary>
        /// ディバイスでの厚さをWPFの厚さに変換する
        /// </summary>
        /// <param name="deviceThickness"></param>
        /// <returns></returns>
        public double DeviceThicknessToWpfThickness(double deviceThickness)
        {
            var source = GetCompositionTarget();
            var pt = new System.Windows.Point(deviceThickness, deviceThickness);
            var wpfPt = source.TransformFromDevice.Transform(pt);
            // A thickness has a single value, so it is sent through as (t,t) and the smaller axis
            // result is kept. At 144 DPI on both axes, a device thickness of 3 becomes 2.
            return (wpfPt.X > wpfPt.Y) ? wpfPt.Y : wpfPt.X;
        }
        /// <summary>
        /// WPFでの厚さをディバイスでの厚さに変換する
        /// </summary>
        /// <param name="wpfThickness"></param>
        /// <returns></returns>
        public double WpfThicknessToDeviceThickness(double wpfThickness)
        {
            var source = GetCompositionTarget();
            var pt = new System.Windows.Point(wpfThickness, wpfThickness);
            var devPt = source.TransformToDevice.Transform(pt);
            // Same min-of-axes rule in the other direction. At 144 DPI a WPF thickness of 2
            // becomes 3 device pixels.
            return (devPt.X > devPt.Y) ? devPt.Y : devPt.X;
        }

        /// <summary>
        /// X座標, Y座標の変換比
        /// </summary>
        /// <returns></returns>
        public double GetXYratio()
        {
            // A unit device point is mapped to WPF units and X is divided by Y. This gives 1 when
            // both axes share a DPI.
            var val = DeviceToWpf(new System.Windows.Point(1, 1));
            return val.X / val.Y;
        }

        /// <summary>
        /// Throws when the root is not in a presentation source, such as before the window is
        /// shown, or when the source has no composition target.
        /// </summary>
        CompositionTarget GetCompositionTarget()
        {
            var source = PresentationSource.FromVisual(_root);
            if (source == null)
            {
                throw new Exception("PixelScaleTransformer.GetCompositionTarget : PresentationSourceの取得失敗");
            }
            var target = source.CompositionTarget;
            if (target == null)
            {
                throw new Exception("PixelScaleTransformer.GetCompositionTarget : CompositionTargetの取得失敗");
            }
            return target;
        }
    }
}
