/*
 * Supplies IMileVioStorage instances, creating a new MileVioStorage on every GetMileVioStorage
 * call.
 */
using mileVioMacTray.Login.ConcreteClasses;

namespace mileVioMacTray.Login.Interfaces {
  public class MileVioStorageProvider : IMileVioStorageProvider {
    public MileVioStorageProvider() { }

    public IMileVioStorage GetMileVioStorage() {
      return new MileVioStorage();
    }
  }
}
