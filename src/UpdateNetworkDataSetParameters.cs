using System;
using System.Collections;

using Maestro.Library.Networking;

namespace Maestro.Service
{
    /// <summary>
    /// Summary description for UpdateNetworkDataSetParameters.
    /// </summary>
    public class UpdateNetworkDataSetParameters : IDisposable
    {
        /// <summary>
        /// Network Data Set
        /// </summary>
        public NetworkDataSet NetworkDataSet
        {
            // Returns the same instance passed to the constructor; it is unusable once this object
            // is disposed.
            get { return _networkDataSet; }
        }

        /// <summary>
        /// Network Data Type
        /// </summary>
        public NetworkDataType NetworkDataType
        {
            get { return _networkDataType; }
        }

        /// <summary>
        /// Filter Properites
        /// </summary>
        public Hashtable FilterProperties
        {
            get { return _filterProperties; }
        }

        /// <summary>
        /// Constructor for specifying Network Data Set, Network Data Type, and Filter Properties
        /// </summary>
        /// <param name="nds"></param>
        /// <param name="dataType"></param>
        /// <param name="filterProperties"></param>
        public UpdateNetworkDataSetParameters(NetworkDataSet nds, NetworkDataType dataType, Hashtable filterProperties)
        {
            // The dataset is stored, not copied, and Dispose disposes it, so the caller must not
            // use nds after disposing these parameters.
            _networkDataSet  = nds;
            _networkDataType = dataType;
            _filterProperties= filterProperties;
        }

        /// <summary>
        /// This method supports the .NET Framework infrastructure
        /// and is not intended to be used directly from application code.
        /// Implement this method to release resources used by the instance of the class. 
        /// </summary>
        public void Dispose()
        {
            //GUIDELINE... dispose code
            Dispose(true);
            // Disposal is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///  Class Terminator
        /// </summary>
        ~UpdateNetworkDataSetParameters()
        {
            //GUIDELINE... finalize code
			Dispose(false);
        }

        /// <summary>
        /// Instance Implementation of IDisposable interface
        /// This internal method is intended to check a flag so that the dispose code is only called once.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            //GUIDELINE... dispose pattern... 
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    // Runs only on explicit Dispose, and nds must not be null by then. The
                    // finalizer path skips it, since the dataset may already have been finalized.
                    _networkDataSet.Dispose();
                }
            }
            // Indicate that the instance has been disposed.
            _alreadyDisposed = true;
        }

        private NetworkDataSet  _networkDataSet  = null;
        private NetworkDataType _networkDataType;
        private Hashtable       _filterProperties= null;
        private Boolean         _alreadyDisposed = false;
    }
}
