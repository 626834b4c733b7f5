using System;
using System.Collections.Generic;

namespace ComDLL.Device.ParameterOverriding
{
    /// <summary>
    /// One forced value, identified by the pair of Pnu and Id.
    /// </summary>
    public class ForceParam
	{
		public ForceParam(UInt32 inPnu, UInt32 inId, object inValue)
		{
			Pnu = inPnu;
			Id = inId;
			Value = inValue;
		}

        public UInt32 Pnu{get; set;}
        public UInt32 Id{get; set;}
        public Object Value { get; set; }
	}

    public class ForcedParameters
    {
        private List<ForceParam> forcedParameter = null;

        public ForcedParameters()
        {
            forcedParameter = new List<ForceParam>();
        }

        /// <summary>
        /// Add a parameter that should be forced
        /// </summary>
        /// <param name="inPnu">Parameter pnu</param>
        /// <param name="inId">Parameter Id/Index</param>
        /// <param name="inValue">Parameter value</param>
        public void AddForcedParameter(UInt32 inPnu, UInt32 inId, Object inValue)
        {
            //check if parameter is already in list
            foreach (ForceParam param in forcedParameter)
            {
                // A matching pair updates the value instead of adding a duplicate, so the list
                // holds at most one entry per pair.
                if (param.Pnu == inPnu && param.Id == inId)
                {
                    param.Value = inValue;
                    return;
                }
            }

            forcedParameter.Add(new ForceParam(inPnu, inId, inValue));
        }

        /// <summary>
        /// Removes the given parameter from the list
        /// </summary>
        /// <param name="inPnu">Parameter pnu</param>
        /// <param name="inId">Parameter Index</param>
        public void RemoveForcedParameter(UInt32 inPnu, UInt32 inId)
        {
            for (int i = 0; i < forcedParameter.Count; i++)
            {
                // Adding never creates duplicates, so at most one entry matches here.
                if (forcedParameter[i].Pnu == inPnu && forcedParameter[i].Id == inId)
                {
                    forcedParameter.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Checks if given parameter is forced,
        /// if it is forced it will optionally override the entry with the forced value
        /// </summary>
        /// <param name="inParameterToCheck">Parameter that should be checked</param>
        /// <param name="inOverrideValueInParamToCheck">Should the Value in the parameter be 
        /// overridden with the known forced value or should just a check if the parameter is listed be performed</param>
        /// <returns></returns>
        public bool IsParameterForced(ref DeviceParameters.ParameterValue inParameterToCheck, bool inOverrideValueInParamToCheck)
        {
            foreach (ForceParam param in forcedParameter)
            {
                // The first match wins. With override set to false, the passed value stays
                // unchanged.
                if (param.Pnu == inParameterToCheck.ParameterNumber && param.Id == inParameterToCheck.Index)
                {
                    if (inOverrideValueInParamToCheck)
                    {
                        inParameterToCheck.Value = param.Value;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes all entries
        /// </summary>
        public void Purge()
        {
            // Replaces the list instead of clearing it.
            forcedParameter = new List<ForceParam>();
        }

        public bool IsEmpty()
        {
            return forcedParameter.Count == 0;
        }
    }
}
