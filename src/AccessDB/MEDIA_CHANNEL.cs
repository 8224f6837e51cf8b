/*
 * Holds one camera's recording settings while Access gathers them from several tables, and gives
 * every field a starting value so that readers which fill only some fields, and the output step,
 * never meet a null string or an empty duration array.
 */
using System;
using System.Data.OleDb;

namespace AccessDB
{
    public class MEDIA_CHANNEL
    {
        public String id;
        public String uid;
        public String scheduleId;
        public String disks;
        public Int32 retentionPeriod;
        public Int32 protocol;
        public MEDIA_RECORD_DURATION[] duration;
        public Boolean useAudioRecord;
        public Boolean useArbRecord;
        public Boolean useContinuousOnlyForLow;
        public Boolean useEncrypt;
        public Boolean useFailOver;
        public String ip;
        public String guid;
        public String oid;
        public Int32 devicePort;
        public MEDIA_CHANNEL()
        {
            this.id = "";
            this.uid = "";
            this.scheduleId = "";
            this.disks = "";
            this.retentionPeriod = 0;
            this.protocol = 0;
            // Array length is MEDIA_SCHEDULE_TYPE_SIZE, 6, one MEDIA_RECORD_DURATION per schedule
            // type indexed by MEDIA_SCHEDULE_TYPE.
            this.duration = new MEDIA_RECORD_DURATION[(int)MEDIA_SCHEDULE_TYPE.MEDIA_SCHEDULE_TYPE_SIZE];
            this.duration[0].preDuration = 0;
            // Motion, sensor, VA and audio default to 0 seconds before and 10 seconds after an
            // event.
            this.duration[0].postDuration = 10;
            this.duration[1].preDuration = 0;
            this.duration[1].postDuration = 10;
            this.duration[2].preDuration = 0;
            // Vloss and continuous default to no post time; GetCameraTable reads only vloss's pre
            // time and sets continuous to 0.
            this.duration[2].postDuration = 0;
            this.duration[3].preDuration = 0;
            this.duration[3].postDuration = 10;
            this.duration[4].preDuration = 0;
            this.duration[4].postDuration = 10;
            this.duration[5].preDuration = 0;
            this.duration[5].postDuration = 0;
            // Audio recording defaults to on; GetCameraTable replaces this value for every camera
            // it reads.
            this.useAudioRecord = true;
            this.useArbRecord = false;
            this.useContinuousOnlyForLow = false;
            this.useEncrypt = false;
            this.useFailOver = false;
            this.ip = "";
            this.guid = "";
            this.oid = "";
            this.devicePort = 0;
        }
    }
}
