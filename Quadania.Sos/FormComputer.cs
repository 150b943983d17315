/*
 * Links this machine to a computer record on the server. The caller sets Computer and
 * IpConfiguration before the form loads, and the load handler shows their IP, MAC and UUID as
 * read-only fields. A passphrase, taken from app settings or typed by the user, fetches groups.
 * Choosing a group fills the computer list, and choosing a computer enables Set Name. Set Name
 * sends the local MAC and UUID with the chosen record, then reloads Computer and marks it
 * Registered before closing.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using Quadania.Common.DataContract;
using Quadania.Sos.Repository;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;


namespace Quadania.Sos
{
    public partial class FormComputer : Form
    {
        private Quadania.Sos.Repository.IServerRepository _serverRepository;
        private ComputerData _computer;
        private IpConfiguration _ipConfiguration;
        private readonly ILogger _logger;

        /// <summary>
        /// After a successful Set Name this holds the record re-fetched from the server, so the
        /// caller can read it once the form closes.
        /// </summary>
        public ComputerData Computer
        {
            get { return _computer; }
            set { _computer = value; }
        }

        public IpConfiguration IpConfiguration
        {
            get { return _ipConfiguration; }
            set { _ipConfiguration = value; }
        }

        public FormComputer( IServerRepository serverRepository, ILogger logger)
        {
            InitializeComponent();
            _serverRepository = serverRepository;
            _logger = logger;
        }

        /// <summary>
        /// Every input starts disabled. Later steps enable controls only when the server returns
        /// data for them.
        /// </summary>
        private void ComputerForm_Load(object sender, EventArgs e)
        {

            textBoxIPAddress.Enabled = false;
            textBoxMACAddress.Enabled = false;
            textBoxUUID.Enabled = false;
            buttonSetName.Enabled = false;
            comboBoxGroups.Enabled = false;
            comboBoxComputers.Enabled = false;

            textBoxIPAddress.Text = IpConfiguration.IpAddress; 
            textBoxMACAddress.Text = Computer.MACAddress;
            textBoxUUID.Text = Computer.Uuid.ToString();

            // The form becomes visible before the repository call below runs.
            Show();

            Init();

            var passphrase = ConfigurationManager.AppSettings["PassPhrase"];

            // With a configured passphrase, the text box is locked and groups load at once.
            // Otherwise each edit of the text box triggers its own lookup.
            if (!string.IsNullOrEmpty(passphrase))
            {
                textBoxPassphrase.Enabled = false;
                var groups = _serverRepository.GetGroups(passphrase);
                PopulateGroups( groups ); 
            }
            
        }

        private void Init()
        {

            _logger.Debug("Init ComputerForm");

        }


        /// <summary>
        /// Rebuilds both lists from scratch. Set Name stays disabled until a computer is selected
        /// again. A null or empty result leaves both lists empty and disabled.
        /// </summary>
        private void PopulateGroups( System.Collections.Generic.List<Common.DataContract.GroupData> groups )
        {
            buttonSetName.Enabled = false; 
            
            if (comboBoxComputers.Items.Count > 0 )
            {
                comboBoxComputers.Items.Clear();
            }

            if (comboBoxGroups.Items.Count > 0)
            {
                comboBoxGroups.Items.Clear();
            }

            if (groups == null || groups.Count == 0)
            {
                comboBoxGroups.Enabled = false;
                comboBoxComputers.Enabled = false;
                return;
            }

            _logger.Info( "Entered passphrase returned {0} group(s).", groups.Count); 

            comboBoxGroups.Enabled = true;
            comboBoxComputers.Enabled = true;


            // Adds an extra first entry to the caller's list. It copies the first group's
            // organisation, so selecting it still passes a real organisation id to GetComputers.
            groups.Insert(0, new GroupData()
            {
                Name = "All available computers",
                Id = new Guid(),
                OrganizationId = groups[0].OrganizationId
            });

            comboBoxGroups.DisplayMember = "Name";
            comboBoxGroups.ValueMember = "Id";
            foreach (var group in groups)
            {
                comboBoxGroups.Items.Add(group);
            }

            // Setting the index raises comboBoxGroups_SelectedIndexChanged, so the computer list
            // fills immediately.
            comboBoxGroups.SelectedIndex = 0;

        }

        /// <summary>
        /// Each keystroke queries the server with the full current text. Typing five characters
        /// makes five calls.
        /// </summary>
        private void textBoxPassphrase_TextChanged(object sender, EventArgs e)
        {
            var groups = _serverRepository.GetGroups( textBoxPassphrase.Text );
            PopulateGroups( groups );
        }

        private void comboBoxGroups_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxComputers.Items.Clear();

            var group = (GroupData)comboBoxGroups.SelectedItem;

            // A null result from the repository is treated as an empty list.
            var computers = _serverRepository.GetComputers(group.OrganizationId, group.Id) ?? new System.Collections.Generic.List<ComputerData>();

            comboBoxComputers.DisplayMember = "Name";
            comboBoxComputers.ValueMember = "Id";
            foreach (var computer in computers)
            {
                comboBoxComputers.Items.Add(computer);
            }

            _logger.Debug( "Selected group {0} returned {1} computers.", group.Name, computers.Count);

            if (computers != null && computers.Count > 0)
            {
                // This selection raises comboBoxComputers_SelectedIndexChanged, which enables Set
                // Name.
                comboBoxComputers.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The button is disabled during the server calls to block repeat clicks. On failure it is
        /// re-enabled so the user can retry.
        /// </summary>
        private void buttonSetName_Click(object sender, EventArgs e)
        {

            buttonSetName.Enabled = false; 
            var computer = (ComputerData)comboBoxComputers.SelectedItem;
            computer.MACAddress = _computer.MACAddress;
            computer.Uuid = _computer.Uuid; 

            _logger.Info("Set computer to id. Id:{0} Name:{1} Macaddress:{2} UUID:{3}", computer.Id, computer.Name, computer.MACAddress, computer.Uuid); 

            if (_serverRepository.SetComputerToId(computer))
            {
                // The record is re-read by the UUID and MAC just sent.
                Computer = _serverRepository.GetComputerInformation(computer.Uuid, computer.MACAddress);
                // The Computer setter writes _computer, so the status is set on the re-read
                // record.
                _serverRepository.SetStatus(_computer, (int) ComputerStatus.Registered);
                Close();
            }
            else
            {
                _logger.Error( "Failed to set computer to id");
                buttonSetName.Enabled = true;
            }
        }

        private void comboBoxComputers_SelectedIndexChanged(object sender, EventArgs e)
        {
            buttonSetName.Enabled = true;
        }
    }
}
