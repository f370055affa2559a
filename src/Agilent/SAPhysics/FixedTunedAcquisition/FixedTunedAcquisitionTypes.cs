/*
 * Adapts the IQPairs request and result types for a fixed tuned acquisition.
 * FixedTunedAcquisitionParameters starts as a field-for-field copy of an existing
 * IQPairsParameters, made through reflection. FixedTunedAcquisitionEventArgs holds no result state
 * of its own: every setter forwards to the CompleteEventArgs it wraps, and ContainedObject hands
 * that same object back to whoever reports the result.
 */
using System;
using System.Reflection;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

namespace Agilent.SAPhysics.FixedTunedAcquisition
{
    /// <summary>The parameters of a fixed tuned acquisition, taken from the IQPairs parameters that request it.</summary>
    [Serializable]
    public partial class FixedTunedAcquisitionParameters : IQPairsParameters
    {
        /// <summary>
        /// The implicit parameterless base constructor and any field initialisers run first, and
        /// the copy below then overwrites the fields it reaches. A null parameters makes the first
        /// GetValue throw.
        /// </summary>
        public FixedTunedAcquisitionParameters(IQPairsParameters parameters)
        {
            // The walk starts at IQPairsParameters, not at this class, so fields declared here or
            // in another part of this partial class are not copied and keep their initial values.
            // Each level is read with DeclaredOnly because GetFields does not return private
            // fields of base types otherwise, and reading per level reaches those private fields
            // and auto-property backing fields, each once.
            for (Type type = typeof(IQPairsParameters); type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Copies values only, so an array or object field refers to the same instance
                    // as in the source parameters.
                    field.SetValue(this, field.GetValue(parameters));
                }
            }
        }
    }

    /// <summary>The results of a fixed tuned acquisition, set into the IQPairs results it contains.</summary>
    public partial class FixedTunedAcquisitionEventArgs
    {
        /// <summary>
        /// Every setter writes into this object, so the results exist only in it.
        /// </summary>
        private readonly CompleteEventArgs m_Contained;

        /// <summary>
        /// contained is stored without a check. If it is null, every setter throws
        /// NullReferenceException.
        /// </summary>
        public FixedTunedAcquisitionEventArgs(CompleteEventArgs contained)
        {
            m_Contained = contained;
        }

        /// <summary>
        /// Returns the very instance the setters wrote to, typed as object, so the caller must cast
        /// it.
        /// </summary>
        public object ContainedObject()
        {
            return m_Contained;
        }

        public void setInformation(PhysicsInformation[] information)
        {
            m_Contained.setInformation(information);
        }

        public void setAcquisitionPoints(int acquisitionPoints)
        {
            m_Contained.setAcquisitionPoints(acquisitionPoints);
        }

        public void setActualAcqTime(double actualAcqTime)
        {
            m_Contained.setActualAcqTime(actualAcqTime);
        }

        public void setData(double[] data)
        {
            m_Contained.setData(data);
        }

        public void setDataFloat(float[] dataFloat)
        {
            m_Contained.setDataFloat(dataFloat);
        }

        public void setPredictSettings(bool predictSettings)
        {
            m_Contained.setPredictSettings(predictSettings);
        }

        public void setActualIFBW(double actualIFBW)
        {
            m_Contained.setActualIFBW(actualIFBW);
        }

        public void setSampleInterval(double sampleInterval)
        {
            m_Contained.setSampleInterval(sampleInterval);
        }

        public void setActualIFType(IFTypes actualIFType)
        {
            m_Contained.setActualIFType(actualIFType);
        }

        public void setActualPreFilterBW(double actualPreFilterBW)
        {
            m_Contained.setActualPreFilterBW(actualPreFilterBW);
        }

        /// <summary>
        /// The forwarders match the mixed setX and SetX casing of the contained type method for
        /// method, so renaming one there means renaming its forwarder here.
        /// </summary>
        public void SetRequestID(Guid requestID)
        {
            m_Contained.SetRequestID(requestID);
        }

        public void setRealNumbers(bool realNumbers)
        {
            m_Contained.setRealNumbers(realNumbers);
        }

        public void setInvertedSpectrum(bool invertedSpectrum)
        {
            m_Contained.setInvertedSpectrum(invertedSpectrum);
        }

        public void setADCOverRange(bool aDCOverRange)
        {
            m_Contained.setADCOverRange(aDCOverRange);
        }

        public void setTriggerInterpolatorTime(double triggerInterpolatorTime)
        {
            m_Contained.setTriggerInterpolatorTime(triggerInterpolatorTime);
        }

        public void SetSyncTriggerTime(double syncTriggerTime)
        {
            m_Contained.SetSyncTriggerTime(syncTriggerTime);
        }

        public void setAuxTriggerDelay(double auxTriggerDelay)
        {
            m_Contained.setAuxTriggerDelay(auxTriggerDelay);
        }

        public void setDataFormat(DataFormat dataFormat)
        {
            m_Contained.setDataFormat(dataFormat);
        }

        public void SetInputClippingLevel(double inputClippingLevel)
        {
            m_Contained.SetInputClippingLevel(inputClippingLevel);
        }

        public void SetExternalSwitchBoxUsed(bool externalSwitchBoxUsed)
        {
            m_Contained.SetExternalSwitchBoxUsed(externalSwitchBoxUsed);
        }

        public void SetIFFlatnessExtended(bool iFFlatnessExtended)
        {
            m_Contained.SetIFFlatnessExtended(iFFlatnessExtended);
        }

        public void SetExternalAmpCorApplied(bool externalAmpCorApplied)
        {
            m_Contained.SetExternalAmpCorApplied(externalAmpCorApplied);
        }
    }
}
