namespace Dalrotia.Speedup.ServiceProfiler
{
    using System;
    using System.ServiceProcess;
    using System.Windows.Data;
    using System.Windows.Media;

    using Dalrotia.Speedup.WinServices;

    /// <summary>
    /// This class converts the status of a service into a color to the data bindings
    /// </summary>
    [ValueConversion(typeof(ServiceControllerStatus), typeof(SolidColorBrush))]
    public class StatusColorConverter : IValueConverter
    {
        /// <summary>
        /// This helper function converts a status into a brush object
        /// </summary>
        /// <param name="state">Service status
        /// </param>
        /// <returns>A brush object which contains the color
        /// </returns>
        private static SolidColorBrush StatusToColor(ServiceControllerStatus state)
        {
            try
            {
                // Only Running and Stopped get their own colours, green and gray. Every pending or
                // paused state, and any value outside the enum, falls through to light gray.
                switch (state)
                {
                    case ServiceControllerStatus.ContinuePending: return new SolidColorBrush(Colors.LightGray);
                    case ServiceControllerStatus.Paused: return new SolidColorBrush(Colors.LightGray);
                    case ServiceControllerStatus.PausePending: return new SolidColorBrush(Colors.LightGray);
                    case ServiceControllerStatus.Running: return new SolidColorBrush(Colors.Green);
                    case ServiceControllerStatus.StartPending: return new SolidColorBrush(Colors.LightGray);
                    case ServiceControllerStatus.Stopped: return new SolidColorBrush(Colors.Gray);
                    case ServiceControllerStatus.StopPending: return new SolidColorBrush(Colors.LightGray);
                    default: return new SolidColorBrush(Colors.LightGray);
                }
            }
            catch (Exception)
            {
                // A switch over an enum value does not throw, so this light-blue branch is not
                // reached by the switch itself.
                return new SolidColorBrush(Colors.LightBlue);
            }
        }

        #region IValueConverter Members

        /// <summary>
        /// Converts the status of a service into a brush object.
        /// </summary>
        /// <param name="value">Service status
        /// </param>
        /// <param name="targetType">NA
        /// </param>
        /// <param name="parameter">NA
        /// </param>
        /// <param name="culture">NA
        /// </param>
        /// <returns>A brush object which contains the color
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast throws InvalidCastException if the bound value is null or not a
            // ServiceControllerStatus. A boxed enum of another type also fails here, because
            // unboxing needs the exact type. This throw happens before StatusToColor's try block.
            return StatusToColor((ServiceControllerStatus)value);
        }

        /// <summary>
        /// This function raises a not supported exception
        /// </summary>
        /// <param name="value">NA
        /// </param>
        /// <param name="targetType">NA
        /// </param>
        /// <param name="parameter">NA
        /// </param>
        /// <param name="culture">NA
        /// </param>
        /// <returns>NA
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Colours are display-only, so a binding that tries to write back fails with this
            // exception.
            throw new NotSupportedException();
        }

        #endregion IValueConverter Members
    }

    /// <summary>
    /// This class converts the service start object into a color
    /// </summary>
    [ValueConversion(typeof(ServiceStartupType), typeof(SolidColorBrush))]
    public class StartTypeColorConverter : IValueConverter
    {
        /// <summary>
        /// This function converts a startup type into a color
        /// </summary>
        /// <param name="startup">Startup type. 
        /// </param>
        /// <returns>Color object
        /// </returns>
        private static SolidColorBrush StartupTypeToColor(ServiceStartupType startup)
        {
            try
            {
                // Auto is green, Manual is gray, Disabled is red and Immutable is blue. Boot,
                // TriggerBased and Unknown share light gray.
                switch (startup)
                {
                    case ServiceStartupType.Auto: return new SolidColorBrush(Colors.Green);
                    case ServiceStartupType.Boot: return new SolidColorBrush(Colors.LightGray);
                    case ServiceStartupType.Immutable: return new SolidColorBrush(Colors.Blue);
                    case ServiceStartupType.Manual: return new SolidColorBrush(Colors.Gray);
                    case ServiceStartupType.TriggerBased: return new SolidColorBrush(Colors.LightGray);
                    case ServiceStartupType.Disabled: return new SolidColorBrush(Colors.Red);
                    case ServiceStartupType.Unknown: return new SolidColorBrush(Colors.LightGray);
                    // Black marks a numeric value that matches none of the named startup types,
                    // which keeps it visually distinct from Unknown.
                    default: return new SolidColorBrush(Colors.Black);
                }
            }
            catch (Exception)
            {
                // The switch itself cannot throw. This red is the same colour as Disabled, so the
                // two cannot be told apart on screen.
                return new SolidColorBrush(Colors.Red);
            }
        }

        #region IValueConverter Members

        /// <summary>
        /// This class converts a startup type into a brush object
        /// </summary>
        /// <param name="value">Startup type
        /// </param>
        /// <param name="targetType">NA
        /// </param>
        /// <param name="parameter">NA
        /// </param>
        /// <param name="culture">NA
        /// </param>
        /// <returns>Brush object which contains the color
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or mistyped value throws InvalidCastException here, outside the try in
            // StartupTypeToColor. The binding therefore never gets the fallback colour for it.
            return StartupTypeToColor((ServiceStartupType)value);
        }

        /// <summary>
        /// This function raises a not supported exception
        /// </summary>
        /// <param name="value">NA
        /// </param>
        /// <param name="targetType">NA
        /// </param>
        /// <param name="parameter">NA
        /// </param>
        /// <param name="culture">NA
        /// </param>
        /// <returns>NA
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Same as StatusColorConverter: this converter supports one-way bindings only.
            throw new NotSupportedException();
        }

        #endregion IValueConverter Members
    }
}
