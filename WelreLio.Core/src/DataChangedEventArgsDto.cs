/*
 * Serializable form of DataChangedEventArgs: one constructor converts an event into an EvictorDto,
 * and ToDataChangedEventArgs rebuilds the event from it.
 */
using WelreLio.Core.Model.Dto;

namespace WelreLio.Core
{
    public class DataChangedEventArgsDto
    {
        public EvictorDto EvictorDto { get; set; }

        public DataChangedEventArgsDto()
        {
        }

        public DataChangedEventArgsDto(DataChangedEventArgs e)
        {
            EvictorDto = EvictorDto.FromEvictor(e.Evictor);
        }

        public DataChangedEventArgs ToDataChangedEventArgs()
        {
            return new DataChangedEventArgs(Evictor.FromEvictorDto(EvictorDto));
        }
    }
}
