/*
 * Defines a camera device type that inherits all its behaviour from BaseCameraDevice and adds none
 * of its own.
 */
#region

using System.Net.Http;
using System.Net.NetworkInformation;
using CameraControl.Devices.Classes;
using NikonControl.Devices;
using Newtonsoft.Json;

#endregion

namespace CameraControl.Devices.Wifi
{
    public class GoProBaseCamera : BaseCameraDevice
    {
        /// <summary>
        /// Empty body, so construction only runs the implicit parameterless BaseCameraDevice
        /// constructor.
        /// </summary>
        public GoProBaseCamera()
        {

        }
    }
}
