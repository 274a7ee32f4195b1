using System;

namespace CyviRel.DataTransport
{
    /// <summary>Transport option class.</summary>
    public class TransportOptions
    {
        /// <summary>Check ignore file existence or not.</summary>
        private bool _checkIgnoreFileExistence;

        /// <summary>Check ready file existence or not.</summary>
        private bool _checkReadyFileExistence;

        /// <summary>Name for ignore file.</summary>
        private string _ignoreFileName;

        /// <summary>Name for ready file.</summary>
        private string _readyFileName;

        /// <summary>Constructor, for Transport option.</summary>
        public TransportOptions()
        {
            // The flag is cleared before the name is set to empty, since the name setter rejects a
            // blank name while the check is on.
            CheckIgnoreFileExistence = false;
            IgnoreFileName           = "";

            // ReadyFileName is set before the check is turned on; in the reverse order the check
            // setter sees a null name and throws.
            ReadyFileName            = "Ready";
            CheckReadyFileExistence  = true;

            TransportFileMask        = "";
            VaultName                = "";
        }

        /// <summary>Check ignore file existence or not.</summary>
        public bool CheckIgnoreFileExistence
        {
            get
            {
                return _checkIgnoreFileExistence;
            }

            set
            {
                // Enabling a check needs a non-blank name (whitespace-only counts as blank), and
                // the name setter refuses blank while the check is on. An enabled check therefore
                // always has a usable name.
                if (value && string.IsNullOrWhiteSpace(_ignoreFileName))
                {
                    throw new ArgumentNullException("IgnoreFileName");
                }

                _checkIgnoreFileExistence = value;

            }
        }

        /// <summary>Check ready file existence or not.</summary>
        public bool CheckReadyFileExistence
        {

            get
            {

                return _checkReadyFileExistence;

            }

            set
            {

                if (value && string.IsNullOrWhiteSpace(_readyFileName))
                {

                    throw new ArgumentNullException("ReadyFileName");

                }


                _checkReadyFileExistence = value;

            }
        }

        /// <summary>Name for ignore file.</summary>
        public string IgnoreFileName
        {
            get
            {

                return _ignoreFileName;

            }

            set
            {

                // To blank the name, turn the check off first; to enable the check, set the name
                // first.
                if (_checkIgnoreFileExistence && string.IsNullOrWhiteSpace(value))
                {

                    throw new ArgumentNullException("IgnoreFileName");

                }


                _ignoreFileName = value;
            }
        }

        /// <summary>Name for ready file.</summary>
        public string ReadyFileName
        {
            get
            {

                return _readyFileName;

            }

            set
            {

                // Same ordering rule as IgnoreFileName.
                if (_checkReadyFileExistence && string.IsNullOrWhiteSpace(value))
                {

                    throw new ArgumentNullException("ReadyFileName");

                }


                _readyFileName = value;

            }
        }

        /// <summary>Transport file mask.</summary>
        /// <value>Transport file mask.</value>
        public string TransportFileMask { get; set; }

        /// <summary>Name of vault.</summary>
        /// <value>Name of vault.</value>
        public string VaultName { get; set; }

    }
}
