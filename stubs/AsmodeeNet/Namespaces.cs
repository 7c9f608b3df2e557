// Stands in for the publisher SDK and tool plug-ins whose namespaces the game's files import without using any of
// their types (localisation, cloud, data sync, event bus, older server clients): each namespace only has to exist.
namespace AsmodeeNet.Azure { static class AzureNamespace { } }
namespace AsmodeeNet.Localization { static class LocalizationNamespace { } }
namespace AsmodeeNet.Network.BaseServices.DTO { static class DtoNamespace { } }
namespace AsmodeeNet.Network.DataSynchro { static class DataSynchroNamespace { } }
namespace AsmodeeNet.Synchronization { static class SynchronizationNamespace { } }
namespace AsmodeeTools.Localization { static class LocalizationNamespace { } }
namespace com.asmodee.common.domain { static class DomainNamespace { } }
namespace com.asmodee.common.plugin { static class PluginNamespace { } }
namespace com.asmodee.huggle { static class HuggleNamespace { } }
namespace DigitalTutors { static class DigitalTutorsNamespace { } }
namespace GameDataManager { static class GameDataManagerNamespace { } }
namespace Lod.Client { static class ClientNamespace { } }
namespace Lod.Common { static class CommonNamespace { } }
namespace Lod.Server { static class ServerNamespace { } }
namespace RentaBex.Common.Plugin.Data { static class DataNamespace { } }
namespace RentaBex.Common.Plugin.Exceptions { static class ExceptionsNamespace { } }
namespace ScalableServer { static class ScalableServerNamespace { } }
namespace SimpleEventBus.Events { static class EventsNamespace { } }
namespace SproutUtils { static class SproutUtilsNamespace { } }
