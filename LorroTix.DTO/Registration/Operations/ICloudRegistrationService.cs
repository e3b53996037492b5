namespace LorroTix.DTO.Registration.Operations
{
  using System.ServiceModel;

  /// <summary>
  /// Registration service interface.
  /// </summary>
  [ServiceContract(Namespace = "https://services.example/Services/", Name = "Registration")]
  public interface ICloudRegistrationService
  {
    /// <summary>
    /// Registers a computer.
    /// </summary>
    /// <param name="msg">Request.</param>
    /// <returns>Registration result.</returns>
    [OperationContract(Name = "RegisterComputer")]
    [FaultContract(typeof(RegistrationOperationFault))]
    RegisterComputerResult RegisterComputer(RegisterComputerMessage msg);
  }
}
