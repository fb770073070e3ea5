/*
 * Sizes and places WPF windows relative to the primary work area while keeping a requested
 * width-to-height ratio. InitScreenDPI records the device scale of a window that is already shown.
 * TransferWindowSize scales a requested size against the work area and can apply it to a window.
 * TransferWindowPostion then centers that window or moves it to given coordinates. The static
 * fields carry the scale and the shrink factor between calls.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace UC_Dynamic
{
    /// <summary> 
    ///  Windows DPI question. Return Canvas H & W VALUE
    /// </summary> 

    public static class C_ScreenView_LU
    {
        internal static double ScreenDPI = 1;
        internal static double DisplayMulti = 0.798;

        //開機init
        public static void InitScreenDPI(Window In_Window)
        {


            // M11 of the device transform is the horizontal scale from device-independent units to
            // pixels, for example 1.5 at 144 DPI. FromVisual finds a presentation source only once
            // the window is connected to one, which in practice means it has been shown.
            ScreenDPI = PresentationSource.FromVisual(In_Window).CompositionTarget.TransformToDevice.M11;
        }


        //視窗大小
        public static Size TransferWindowSize(Window In_Window, double Width, double Height)
        {
            // The shrink factor is reset on every call, so a value set elsewhere before this call
            // has no effect here.
            DisplayMulti = 0.95;

            try
            {
                // Height is scaled by the work-area height over 2160 and then by DisplayMulti, and
                // the width follows from the requested ratio. Example: a work area 1040 high with
                // Width 1600 and Height 1000 gives 1040/2160*1000*0.95 ≈ 457.4 high and 457.4*1.6
                // ≈ 731.9 wide.
                double windowHeight = (((SystemParameters.WorkArea.Height / 2160.0)) * (Height)) * DisplayMulti;
                double windowWidth = windowHeight * (Width / Height);
                //寬度偏移判斷
                if (windowWidth > SystemParameters.WorkArea.Width)
                {
                    // If the width derived from the ratio is wider than the work area, both sides
                    // shrink by the same factor, so the width just fits and the ratio holds.
                    double widthRatio = SystemParameters.WorkArea.Width / windowWidth;
                    windowWidth *= widthRatio;
                    windowHeight = windowWidth / (Width / Height);
                }

                // A null window still gets the computed size back, so the method also works as a
                // pure calculation.
                if (In_Window != null)
                {
                    In_Window.Width = windowWidth;
                    In_Window.Height = windowHeight;
                }

                return new Size(windowWidth, windowHeight);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                // The zero size tells callers that the calculation failed, after the message has
                // been shown.
                return new Size(0, 0);
            }
        }
        //視窗位置
        public static void TransferWindowPostion(Window In_Window, double In_Left = 0, double In_Top = 0)
        {
            if (In_Window != null)
            {
                
                // Manual startup placement is needed for Left and Top to be honored rather than
                // the system's own placement.
                In_Window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Passing zero for both coordinates asks for centering, so an explicit position of
                // 0,0 is treated as a centering request.
                if (In_Left == 0 && In_Top == 0)
                {
                    // ActualWidth and ActualHeight come from the last layout pass, so centering
                    // uses the window's rendered size; before the first pass they are 0, and the
                    // requested size is used instead.
                    double width = In_Window.ActualWidth > 0 ? In_Window.ActualWidth : In_Window.Width;
                    double height = In_Window.ActualHeight > 0 ? In_Window.ActualHeight : In_Window.Height;
                    if (!double.IsNaN(width) && !double.IsNaN(height))
                    {
                        In_Window.Left = (SystemParameters.WorkArea.Width - width) / 2;
                        In_Window.Top = (SystemParameters.WorkArea.Height - height) / 2;
                    }
                }
                else
                {
                    In_Window.Left = In_Left;
                    In_Window.Top = In_Top;
                }

            }
        }


    }//emd class
}
