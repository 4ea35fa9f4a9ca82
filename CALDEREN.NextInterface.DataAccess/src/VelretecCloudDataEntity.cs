/*
 * A CloudDataEntity subclass whose three constructors fill the result fields; each sets Tag to 0
 * before copying the arguments.
 */
using Cloud.Public.Entity;
using Cloud.Public;

namespace CALDEREN.NextInterface.DataAccess
{
    public class VelretecCloudDataEntity : CloudDataEntity
    {
        /// <summary>
        /// 返回一个
        /// </summary>
        public VelretecCloudDataEntity(bool _Success, string _MessageInfo)
        {
            Tag = 0;
            Success = _Success;
            MessageInfo = _MessageInfo;
        }

        /// <summary>
        /// 返回多条
        /// </summary>
        public VelretecCloudDataEntity(bool _Success, string _MessageInfo, int _RecordCount)
        {
            // RecordCount is set only by this constructor and the next one.
            Tag = 0;
            Success = _Success;
            MessageInfo = _MessageInfo;
            RecordCount = _RecordCount;
        }

        public VelretecCloudDataEntity(bool _Success, string _MessageInfo, int _RecordCount, string _Value)
        {
            Tag = 0;
            Success = _Success;
            MessageInfo = _MessageInfo;
            RecordCount = _RecordCount;
            // Only this constructor sets Value.
            Value = _Value;
        }
    }
}
