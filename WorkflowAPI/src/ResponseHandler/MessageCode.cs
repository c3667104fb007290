/*
 * Builds the response bodies this API returns: each method copies a status, message and
 * description into a response type and, for the device variants, maps each IDevice into a smaller
 * output shape. The methods keep no state, so a new instance can be made for each call, as Logger
 * does.
 */
using FeaturesConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using WorkflowAPI.ResponseHandler.Utilities;

namespace WorkflowAPI.ResponseHandler
{
    public class MessageCode
    {

        public StatusCode GetStatusCode(String status, String message, String description)
        {
            return new StatusCode { status = status, message= message, description= description };
        }

        /// <summary>
        /// OfType keeps only items whose runtime type is MemoryBankAll, so other IMemoryBankAll
        /// implementations are dropped; a null sequence gives null memorybankIds, not an empty
        /// list.
        /// </summary>
        public StatusCodeMBAll GetStatusCodeMBAll(String status, String message, String description, IEnumerable<IMemoryBankAll> memorybankIds)
        {
            return new StatusCodeMBAll { status = status, message = message, description = description, memorybankIds = memorybankIds!=null? memorybankIds.OfType<MemoryBankAll>().ToList():null };
        }

        /// <summary>
        /// The devices go into details as given, with no mapping, and null stays null.
        /// </summary>
        public StatusCodeError GetStatusCodeDetails(String status, String message, String description, IEnumerable<IDevice> devices)
        {
            return new StatusCodeError { status = status, message = message, description = description,details = devices };
        }

        /// <summary>
        /// Every device gets the same featuresConfiguration from nfcDevicesFeaturesConfig, so that
        /// argument must not be null when deviceList has items; a null or empty deviceList yields
        /// an empty details list, not null.
        /// </summary>
        public StatusCodeAllDevicesFeaturesConfig GetStatusCodeAllDevices(string status, string message, string description, IEnumerable<IDevice> deviceList, DevicePayloadToDCSWithToken nfcDevicesFeaturesConfig)
        {
            List<IDevicesFeaturesConfig> devicesLists = new List<IDevicesFeaturesConfig>();
            // deviceList is enumerated twice, once by Count() and once by the loop.
            if (deviceList != null && deviceList.Count() > 0)
            {
                foreach (IDevice device in deviceList)
                {
                    var deviceDetails = new DevicesFeaturesConfig();
                    deviceDetails.deviceNfcId = device.deviceNfcId;
                    deviceDetails.deviceDaliId = device.deviceDaliId;
                    deviceDetails.deviceMetadata = device.deviceMetadata;
                    deviceDetails.featuresConfiguration = nfcDevicesFeaturesConfig.featuresConfiguration;
                    devicesLists.Add(deviceDetails);
                }
            }
            return new StatusCodeAllDevicesFeaturesConfig { status = status, message = message, description = description, details = devicesLists };
        }

        /// <summary>
        /// Same mapping without features configuration: each device keeps its deviceNfcId,
        /// deviceDaliId and deviceMetadata.
        /// </summary>
        public StatusCodeAllDevices GetStatusCodeAllDevices(string status, string message, string description, IEnumerable<IDevice> deviceList)
        {
            List<IDevices> devicesLists = new List<IDevices>();
            if (deviceList != null && deviceList.Count() > 0)
            {
                foreach (IDevice device in deviceList)
                {
                    var deviceDetails = new Devices();
                    deviceDetails.deviceNfcId = device.deviceNfcId;
                    deviceDetails.deviceDaliId = device.deviceDaliId;
                    deviceDetails.deviceMetadata = device.deviceMetadata;
                    devicesLists.Add(deviceDetails);
                }
            }
            return new StatusCodeAllDevices { status = status, message = message, description = description, details = devicesLists };
        }

        /// <summary>
        /// Keeps only deviceNfcId and deviceDaliId of each device; null or empty input gives an
        /// empty deviceIds list.
        /// </summary>
        public StatusCodeDeviceIds GetDeviceIds(string status, string message, string description,  IEnumerable<IDevice> deviceIds)
        {
            List<IDeviceIds> devicesLists = new List<IDeviceIds>();
            if (deviceIds != null && deviceIds.Count() > 0)
            {
                foreach (IDevice device in deviceIds)
                {
                    var deviceDetails = new DeviceIds();
                    deviceDetails.deviceNfcId = device.deviceNfcId;
                    deviceDetails.deviceDaliId = device.deviceDaliId;
                    devicesLists.Add(deviceDetails);
                }
            }
            return new StatusCodeDeviceIds { status = status, message = message, description = description, deviceIds = devicesLists };
        }
    }
}
