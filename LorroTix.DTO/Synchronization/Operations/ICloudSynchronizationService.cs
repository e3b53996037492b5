namespace LorroTix.DTO.Synchronization.Operations
{
    using System.ServiceModel;

    /// <summary>
    /// Synchronization service interface.
    /// </summary>
    [ServiceContract(Namespace = "https://services.example/Services/", Name = "Synchronization")]
    public interface ICloudSynchronizationService
    {
        /// <summary>
        /// Synchronizes.
        /// </summary>
        /// <param name="msg">Request.</param>
        /// <returns>Synchonization result.</returns>
        [OperationContract(Name = "Sync")]
        [FaultContract(typeof(SynchonizationFault))]
        SynchronizationResult Sync(Policies.Operations.SynchronizationMessage msg);

        /// <summary>
        /// Checks the policy for updates.
        /// </summary>
        /// <param name="msg">Request.</param>
        /// <returns>Synchonization result.</returns>
        [OperationContract(Name = "CheckForUpdates")]
        CheckForUpdatesResult CheckForUpdates(CheckForUpdatesMessage msg);

        /// <summary>
        /// Unregisters the computer.
        /// </summary>
        [OperationContract(Name = "UnregisterComputer", IsOneWay = true)]
        void UnregisterComputer();
    }
}
