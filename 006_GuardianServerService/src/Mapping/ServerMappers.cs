/*
 * Builds three AutoMapper mappers, each configured once when the class is instantiated. Two of
 * them copy one ClientInfo onto another, and any ignored member keeps the destination's value. The
 * third maps stored ServerSettings to ServerSettingsPortal by matching member names.
 */
using AutoMapper;
using Guardian.Core.Models.Settings;
using ClientInfo = Guardian.EfCore.Models.ClientInfo.ClientInfo;
using ServerSettings = Guardian.EfCore.Models.Settings.ServerSettings;

namespace Guardian.Server.Service.Mapping {
    public sealed class ServerMappers {
        /// <summary>
        /// Keeps the destination's id, trust reason, suppression state, log-collector fields,
        /// first-seen date and MAC addresses, so Map(incoming, existing) refreshes only the
        /// remaining data.
        /// </summary>
        public IMapper ClientInfoSave { get; } = new MapperConfiguration(cfg => {
            cfg.CreateMap<ClientInfo, ClientInfo>()
               .ForMember(x => x.Id, opt => opt.Ignore())
               .ForMember(x => x.ReasonTrusted, opt => opt.Ignore())
               .ForMember(x => x.Suppressed, opt => opt.Ignore())
               .ForMember(x => x.SuppressedDate, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorTrigger, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorDays, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorFlags, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorLastGenerated, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorLastSent, opt => opt.Ignore())
               .ForMember(x => x.FirstSeenDate, opt => opt.Ignore())
               .ForMember(x => x.MacAddresses, opt => opt.Ignore());
        }).CreateMapper();

        /// <summary>
        /// Unlike ClientInfoSave, this lets ReasonTrusted, Suppressed, LogcollectorDays and
        /// LogcollectorFlags be overwritten from the source, while SuppressedDate and the other
        /// ignored members stay as they are.
        /// </summary>
        public IMapper ClientInfoUpdate { get; } = new MapperConfiguration(cfg => {
            cfg.CreateMap<ClientInfo, ClientInfo>()
               .ForMember(x => x.Id, opt => opt.Ignore())
               .ForMember(x => x.SuppressedDate, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorTrigger, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorLastGenerated, opt => opt.Ignore())
               .ForMember(x => x.LogcollectorLastSent, opt => opt.Ignore())
               .ForMember(x => x.FirstSeenDate, opt => opt.Ignore())
               .ForMember(x => x.MacAddresses, opt => opt.Ignore());
        }).CreateMapper();

        public IMapper ServerSettings { get; } = new MapperConfiguration(cfg => {
            cfg.CreateMap<ServerSettings, ServerSettingsPortal>();
        }).CreateMapper();
    }
}
