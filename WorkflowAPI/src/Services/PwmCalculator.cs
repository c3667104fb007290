using System.Linq;
using FeaturesConfiguration;

namespace WorkflowAPI.Services
{
    /// <summary>
    /// Calculates PWM pulse widths from AOC current using piecewise linear interpolation on editable conversion tables.
    /// </summary>
    public class PwmCalculator
    {
        /// <summary>
        /// Calculate PWM pulse width from AOC current using piecewise linear interpolation.
        /// Values outside the conversion table range are clamped to the nearest table point.
        /// </summary>
        public static int CalculatePulseWidth(DevicePayloadToDCSWithToken device)
        {
            // 0 is returned for every missing input, the same value a table row with pulse width 0
            // would give.
            if (device?.formattedProperties == null || device.pwmDeviceConfiguration?.aocCurrent2PwmConversionTable == null)
                return 0;

            var aloProperty = device.formattedProperties.FirstOrDefault(p => p.memoryBankName == "ALO");
            var aocProperty = device.formattedProperties.FirstOrDefault(p => p.memoryBankName == "AOC");
            var table = device.pwmDeviceConfiguration.aocCurrent2PwmConversionTable;

            // Extract AOC values
            if (aocProperty?.parameters == null)
                return 0;

            // Only a boxed bool true counts. A string "true" or a missing flag yields 0.
            if (!aocProperty.parameters.TryGetValue("enabled", out var enabledObj) || !(enabledObj is bool enabled) || !enabled)
                return 0;

            // Get AOC current value as an integer
            int aocCurrent = 0;

            // The current may arrive as an int or as text. Missing or unparsable values leave 0,
            // which clamps to the first table point whenever the table starts at 0 or above.
            if (aocProperty.parameters.TryGetValue("current", out var currentObj))
            {
                if (currentObj is int curValue)
                {
                    aocCurrent = curValue;
                }
                else if (int.TryParse(currentObj?.ToString(), out var parsed))
                {
                    aocCurrent = parsed;
                }
            }

            // Scale AOC current by ALO value
            // When ALO percentage = 99, perceived light = AOC current × 0.99
            int targetAocCurrent = 0;

            // Defaults to 100, so an enabled ALO without a percentage leaves the current
            // unchanged.
            int alopercent = 100;

            bool aloEnabled = false;
            if (aloProperty?.parameters != null
                && aloProperty.parameters.TryGetValue("enabled", out var aloEnabledObj)
                && aloEnabledObj is bool aloEn
                && aloEn)
            {
                aloEnabled = true;
                if (aloProperty.parameters.TryGetValue("percentage", out var aloPercentageObj))
                {
                    if (aloPercentageObj is int aloPercentageValue)
                    {
                        alopercent = aloPercentageValue;
                    }
                    else if (int.TryParse(aloPercentageObj?.ToString(), out var parsedAloPercentage))
                    {
                        alopercent = parsedAloPercentage;
                    }
                }
            }

            // Integer math multiplies before dividing: 350 × 99 / 100 = 346 (346.5 truncated).
            // Dividing first would give 350 × 0 = 0.
            targetAocCurrent = aloEnabled ? aocCurrent * alopercent / 100 : aocCurrent;


            // Sort table by AOC Current ascending
            var tableSorted = table.OrderBy(t => t.aocCurrent).ToList();

            if (tableSorted.Count == 0)
                return 0;

            // Find bracketing points or handle values at the edges
            var firstPoint = tableSorted.First();
            // In a one-row table, first and last are the same point, so one of the two clamps
            // below always returns.
            var lastPoint = tableSorted.Last();

            // If current is below table range, use the first point
            if (targetAocCurrent <= firstPoint.aocCurrent)
            {
                return firstPoint.pulseWidth;
            }

            // If current is above table range, use the last point
            if (targetAocCurrent >= lastPoint.aocCurrent)
            {
                return lastPoint.pulseWidth;
            }

            // Find the segment such that currentRow.aocCurrent <= aocCurrent <= nextRow.aocCurrent
            for (int i = 0; i < tableSorted.Count - 1; i++)
            {
                var currentRow = tableSorted[i];
                var nextRow = tableSorted[i + 1];

                // After the clamps, first < target < last, so some segment always matches.
                // Duplicate aocCurrent rows never divide by zero, because the earlier segment with
                // a smaller x1 matches first. Example: rows (100,200) and (300,600), target 250
                // gives 200 + 150 × 400 / 200 = 500.
                if (targetAocCurrent >= currentRow.aocCurrent && targetAocCurrent <= nextRow.aocCurrent)
                {
                    // Linear interpolation: y = y1 + ((x - x1) * (y2 - y1) / (x2 - x1))
                    int interpolatedPulseWidth = currentRow.pulseWidth +
                        (targetAocCurrent - currentRow.aocCurrent) * (nextRow.pulseWidth - currentRow.pulseWidth) / (nextRow.aocCurrent - currentRow.aocCurrent);

                    return interpolatedPulseWidth;
                }
            }

            // Not reached once the clamps have run; C# still requires a return on every path.
            return 0;
        }

        /// <summary>
        /// Determines whether PWM control should be enabled based solely on the AOC enabled flag.
        /// </summary>
        /// <param name="device">Device payload with formatted properties (after workflow transformation)</param>
        /// <returns>True if AOC is enabled</returns>
        public static bool ShouldEnablePwmControl(DevicePayloadToDCSWithToken device)
        {
            // Check AOC availability and enabled flag
            var aocProperty = device.formattedProperties?.FirstOrDefault(p => p.memoryBankName == "AOC");

            // Reads only the AOC flag, ignoring ALO and the table, so this can be true while
            // CalculatePulseWidth returns 0.
            if (aocProperty?.parameters != null && aocProperty.parameters.TryGetValue("enabled", out var aocEnabledObj) && aocEnabledObj is bool aocEnabled)
            {
                return aocEnabled;
            }

            return false;
        }
    }
}
