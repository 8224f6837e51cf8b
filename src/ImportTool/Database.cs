/*
 * Imports migration data into a local PostgreSQL database: it checks restored staging tables,
 * marks or clears the live rows they will replace, then copies staging rows into the live tables
 * with PL/pgSQL functions and drops the staging tables. Every database method shares the single
 * connection and transaction that create() opens, so create() must run before any of them.
 * commitAgain commits the current transaction and begins a new one, which lets each stage be
 * committed while later commands still have an open transaction. Each embedded function is
 * installed, run once by name as a stored procedure and then dropped, so none of them stays in the
 * database. pg_dump and pg_restore are run as external programs from the directory
 * getPostgreBinDirectory resolves.
 */
using System;
using System.IO;
using System.Linq;
using ExportTool;
using Npgsql;
using NpgsqlTypes;

namespace ImportTool
{
    /// <summary>
    /// Holds connection settings plus one open connection and transaction. The public and internal
    /// methods read and write through conn, and several of them commit through commitAgain part-way
    /// through their work.
    /// </summary>
    class Database
    {
        /// <summary>
        /// Set once by the constructor and written into ConnString; dumpScriptFile and
        /// restoreBackupFile also pass it to the external tools as -p.
        /// </summary>
        public int DbPort { get; private set; }
        /// <summary>
        /// Also passed as the target database name to pg_dump and pg_restore.
        /// </summary>
        public string DbName { get; private set; }
        /// <summary>
        /// Passed as -U to the external tools as well as being used for the Npgsql login.
        /// </summary>
        public string DbUser { get; private set; }
        /// <summary>
        /// Only goes into ConnString; the external tool command lines carry no password.
        /// </summary>
        public string DbPassword { get; private set; }
        /// <summary>
        /// Built once in the constructor; create() opens a new connection from it on each call.
        /// </summary>
        public string ConnString { get; private set; }
        /// <summary>
        /// Null until create() runs; every query method uses it directly, so calling them earlier
        /// fails with a null reference.
        /// </summary>
        private NpgsqlConnection conn;
        /// <summary>
        /// The transaction in progress. commitAgain replaces it after each commit, while commit and
        /// rollback end it without replacing it.
        /// </summary>
        private NpgsqlTransaction trans;


        //Restore하기 전에 이미 Recording Server가 SSM에 등록되어 있다면 Deleted 시킨다.  
        public const string CHECK_MIGRATION_COMPONENT_RECORDING_SERVER_EXISTS = "select 1 from component_migration where recorder_type = 5";
        //Restore하기 전에 SSM에 Domain 정보가 있다면 Deleted 시킨다.
        public const string CHECK_MIGRATION_DOMAIN_EXISTS = "select 1 from usergroup_migration";
        /// <summary>
        /// Used by checkCurrentRecordingServer: it finds staged recorder_type 5 guids that already
        /// exist as undeleted entities, which means those rows were copied before.
        /// </summary>
        public const string CHECK_MIGRATION_RECORDING_SERVER_EXISTS = "select 1 from ssm_device_base_entity where guid in (select guid from component_migration where recorder_type = 5) and deleted=false";  

        /// <summary>
        /// Used by checkCurrentDomain: any user group already flagged deleted is taken as proof of
        /// an earlier domain migration, because checkCurrentDomain flags every group before
        /// copying.
        /// </summary>
        public const string CHECK_MIGRATION_DOMAIN = "select 1 from ssm_usergroup where deleted=true";
        /// <summary>
        /// Used by checkAlreadyMigrated when no staged recorder_type 5 row exists: any staged guid
        /// that is already a live, undeleted entity blocks the restore.
        /// </summary>
        public const string CHECK_MIGRATION_COMPONENT_EXISTS = "select 1 from ssm_device_base_entity where guid in (select guid from component_migration) and deleted=false";
        /// <summary>
        /// Flags every recorder_type 5 entity, not only the staged ones, so existing live recording
        /// servers are hidden before the copy adds the staged ones.
        /// </summary>
        public const string UPDATE_RECORDING_SERVER_DELETED = "update ssm_device_base_entity set deleted = true where recorder_type = 5";
        /// <summary>
        /// Has no WHERE clause, so it flags every user group; the later CHECK_MIGRATION_DOMAIN test
        /// depends on this.
        /// </summary>
        public const string UPDATE_USERGROUP_DELETED = "update ssm_usergroup set deleted = true";
        /// <summary>
        /// Flags every site, matching the user group update, before migration_domain inserts the
        /// staged sites.
        /// </summary>
        public const string UPDATE_SITE_DELETED = "update ssm_site set deleted = true";
        /// <summary>
        /// Unlike the group and site updates, this removes the user rows outright rather than
        /// flagging them, so users cannot be brought back from the deleted flag.
        /// </summary>
        public const string DELETE_USER = "truncate ssm_user";
        /// <summary>
        /// The domain staging drops all use IF EXISTS, so dropDomainMigrationTables succeeds
        /// whether or not a given table was restored.
        /// </summary>
        public const string DROP_USERGROUP_MIGRATION_TABLE = "drop table if exists usergroup_migration";
        public const string DROP_USERGROUPCHANNEL_MAPPING_MIGRATION_TABLE = "drop table if exists usergroupmapping_migration";
        public const string DROP_USER_MIGRATION_TABLE = "drop table if exists user_migration";
        public const string DROP_SITE_MIGRATION_TABLE = "drop table if exists site_migration";
        public const string DROP_LAYOUT_MIGRATION_TABLE = "drop table if exists layout_migration";
        public const string DROP_LAYOUTCHANNEL_MIGRATION_TABLE = "drop table if exists layoutchannelmapping_migration";
        public const string DROP_USERGROUPLAYOUT_MIGRATION_TABLE = "drop table if exists usergrouplayoutmapping_migration";
        public const string DROP_RULE_MIGRATION_TABLE = "drop table if exists rule_migration";
        public const string DROP_RULE_EVENT_MIGRATION_TABLE = "drop table if exists rule_event_migration";
        public const string DROP_RULE_ACTION_MIGRATION_TABLE = "drop table if exists rule_action_migration";


        /// <summary>
        /// Passed as the command text with CommandType.StoredProcedure, so it must match the
        /// function name that MIGRATION_DOMAIN_SCRIPT creates.
        /// </summary>
        private readonly String EXECUTE_MIGRATION_DOMAIN_SCRIPT = "migration_domain";
        /// <summary>
        /// Must match the function name created by MIGRATION_SCRIPT; migrate() calls it by this
        /// name.
        /// </summary>
        private readonly String EXECUTE_MIGRATION_SCRIPT = "migration_component_channel";

        /// <summary>
        /// Run straight after the function has executed, so the function only exists for the length
        /// of migrateDomain.
        /// </summary>
        private readonly String DROP_MIGRATION_DOMAIN_SCRIPT 
            = @"drop function migration_domain();";
        /// <summary>
        /// Removes migration_component_channel after its one call in migrate().
        /// </summary>
        private readonly String DROP_MIGRATION_SCRIPT
            = @"drop function migration_component_channel();";

        /// <summary>
        /// Name of the function ADDITIONAL_SCRIPT creates; migrate() calls it last, after
        /// update_oid.
        /// </summary>
        private readonly String EXECUTE_ADDITIONAL_SCRIPT = "additional_script";
        /// <summary>
        /// Drops additional_script after its single run.
        /// </summary>
        private readonly String DROP_ADDITIONAL_SCRIPT
            = @"drop function additional_script();";

        /// <summary>
        /// Name of the function UPDATE_OID_SCRIPT creates; migrate() calls it after the components
        /// and channels are committed.
        /// </summary>
        private readonly String EXECUTE_UPDATE_OID_SCRIPT = "update_oid";
        /// <summary>
        /// Drops update_oid once it has run.
        /// </summary>
        private readonly String DROP_UPDATE_OID_SCRIPT
            = @"drop function update_oid();";

        /// <summary>
        /// Staging table read by migration_component_channel and by the restore availability
        /// checks; dropMigrationTables drops it.
        /// </summary>
        private readonly string DROP_COMPONENT_MIGRATION_TABLE = "drop table if exists component_migration";
        /// <summary>
        /// Staging table for channels; only rows with a non-empty mac_address are copied from it.
        /// </summary>
        private readonly string DROP_CHANNEL_MIGRATION_TABLE = "drop table if exists channel_migration";
        /// <summary>
        /// Supplies site_guid for copied channels; the lookup uses limit 1, so a channel mapped to
        /// several sites gets only one of them.
        /// </summary>
        private readonly string DROP_SITECHANNEL_MAPPING_MIGRATION_TABLE = "drop table if exists sitemapping_migration";

        /// <summary>
        /// Creates additional_script. On entity types 6 and 7 (the values
        /// migration_component_channel gives components and channels), it rewrites vendor and model
        /// text, and for rows whose name starts with Camera it copies http into peer_address and
        /// model_name into name. It sets dev_protocol_type to 1 on recorder_type 1 or 3 entities
        /// except four listed model names, then fills any null ssm_rule_event.source_server_guid
        /// using three lookups in turn.
        /// </summary>
        private readonly string ADDITIONAL_SCRIPT =
@"CREATE OR REPLACE FUNCTION additional_script() 
RETURNS void AS 
$BODY$ 
declare 
begin 
	update ssm_device_base_entity set model_type = replace(model_type,'Quavilor','Wisenet'), vendor_name = replace(vendor_name,'Quavilor','Elmebex') where entity_type in (6, 7); 
	update ssm_device_base_entity set peer_address = http, name = model_name where entity_type in (6, 7) and name like 'Camera%'; 
	update ssm_device_base_entity set dev_protocol_type = 1 where model_name not in ('SRN-1670D', 'SRN-470D', 'SRN-1000', 'SRN-472S') and (recorder_type = 1 or recorder_type = 3); 
update ssm_rule_event set source_server_guid = (select server_guid from ssm_device_base_entity where guid = source) where source_server_guid is null; 
update ssm_rule_event set source_server_guid = (select guid from ssm_device_base_entity where guid = source and type = 4097) where source_server_guid is null; 
update ssm_rule_event set source_server_guid = (select parent_guid from ssm_device_base_entity where guid = source and entity_type = 6) where source_server_guid is null; 
end; 
$BODY$ 
LANGUAGE plpgsql VOLATILE 
COST 100; 
";


        //for domain migration script
        private readonly string MIGRATION_DOMAIN_SCRIPT =
@"CREATE OR REPLACE FUNCTION public.migration_domain() 
RETURNS void AS 
$BODY$  
declare 
ssm_guid text;  
ssm_parent_guid text; 
ssm_authority_level bigint; 
ssm_create_date date; 
ssm_create_time bigint; 
ssm_description text; 
ssm_group_type bigint; 
ssm_name text; 
ssm_permission bigint; 
ssm_type bigint; 
ssm_update_date date; 

ssm_address text; 
ssm_email text; 
ssm_locked_time bigint; 
ssm_password text; 
ssm_password_miss_count bigint; 
ssm_password_update_time bigint; 
ssm_phone text; 
ssm_user_name text; 
ssm_user_type bigint; 

ssm_angle float; 
ssm_distance float; 
ssm_top boolean; 

ssm_layout_type bigint; 
ssm_owner_ship text; 
ssm_pattern_id bigint; 
ssm_screen_mode bigint; 
ssm_user_guid text; 
ssm_total_columns int; 
ssm_total_rows int; 

ssm_index int; 
ssm_profile int; 
ssm_action_level int; 
ssm_duration int; 
ssm_filtering int; 
ssm_is_enable boolean; 
ssm_recovery_time int; 
ssm_rule_type int; 
ssm_schedule_guid text; 

ssm_source_guid text; 
ssm_type_array text; 

ssm_action int; 
ssm_actuator_type int; 
ssm_target text; 
ssm_target_parent text; 

ssm_domain_guid text; 
ssm_server_guid text; 

cur refcursor; 
cur1 refcursor; 
begin 
ssm_domain_guid := (select guid from ssm_domain where deleted = false and parent_guid = '00000000-0000-0000-0000-000000000000'); 
ssm_server_guid := (select guid from ssm_local_server);  

open cur for select guid, authority_level, create_date, create_time, description, group_type 
, name, permission, type, update_date from usergroup_migration; 
loop 
fetch cur into ssm_guid, ssm_authority_level,ssm_create_date, ssm_create_time, ssm_description, ssm_group_type 
, ssm_name, ssm_permission, ssm_type, ssm_update_date;  
exit when NOT FOUND; 
  
insert into ssm_usergroup(guid, authority_level, create_date, sequence, description, group_type 
, name, permission, type, update_date, deleted, parent_guid, entity_type, revision) 
values(ssm_guid, ssm_authority_level, ssm_create_date, ssm_create_time, ssm_description, ssm_group_type 
, ssm_name, ssm_permission, ssm_type, ssm_update_date,false, ssm_domain_guid,2,1); 

end loop; 
close cur; 

open cur for select guid, parent_guid, create_date, description, name, permission, type, update_date 
, address, email, locked_time, password, password_miss_count, password_update_time 
, phone, user_name, user_type from user_migration; 
loop 
fetch cur into ssm_guid,ssm_parent_guid,ssm_create_date,ssm_description,ssm_name,ssm_permission,ssm_type, ssm_update_date 
, ssm_address,ssm_email,ssm_locked_time,ssm_password,ssm_password_miss_count,ssm_password_update_time 
, ssm_phone,ssm_user_name,ssm_user_type;  
exit when NOT FOUND; 

insert into ssm_user(guid, create_date, description, user_id, permission, type, update_date 
, address, email, locked_time, password, password_miss_count, password_update_time 
, phone, name, user_type, deleted, parent_guid, entity_type, revision) 
values(ssm_guid, ssm_create_date, ssm_description, ssm_name, ssm_permission, ssm_type, ssm_update_date 
, ssm_address, ssm_email, ssm_locked_time, ssm_password, ssm_password_miss_count, ssm_password_update_time 
, ssm_phone, ssm_user_name, ssm_user_type,false, ssm_parent_guid,3,1); 

end loop; 
close cur; 

open cur for select guid, parent_site_guid, create_date, create_time, description, name, type, update_date 
, angle, distance, top from site_migration; 
loop 
fetch cur into ssm_guid,ssm_parent_guid,ssm_create_date,ssm_create_time,ssm_description,ssm_name,ssm_type,ssm_update_date 
, ssm_angle,ssm_distance,ssm_top;  
exit when NOT FOUND;  

if(ssm_top) then 
insert into ssm_site(guid, create_date, description, name, type, update_date, domain_guid, sequence 
, angle, distance, top, deleted, parent_guid, entity_type, revision) 
values(ssm_guid, ssm_create_date, ssm_description, ssm_name, ssm_type, ssm_update_date, ssm_domain_guid, ssm_create_time 
, ssm_angle, ssm_distance, ssm_top,false, ssm_domain_guid,4,1); 
else 
insert into ssm_site(guid, create_date, description, name, type, update_date, domain_guid, sequence 
, angle, distance, top, deleted, parent_guid, entity_type, revision) 
values(ssm_guid, ssm_create_date, ssm_description, ssm_name, ssm_type, ssm_update_date, ssm_domain_guid, ssm_create_time 
, ssm_angle, ssm_distance, ssm_top,false, ssm_parent_guid,4,1); 
end if;  
end loop; 
close cur; 

CREATE OR REPLACE FUNCTION make_tile_pattern_data1(int, int, text) 
RETURNS void AS 
$$ 
declare 
begin 
FOR i IN 0..$1-1 LOOP 
FOR j IN 0..$2-1 LOOP 
insert into ssm_layout_tile_rect(ssm_layout_guid, column_span, coordinatex, coordinatey, row_span) values($3, 1, j, i, 1); 
END LOOP; 
END LOOP; 
end; 
$$ 
LANGUAGE plpgsql VOLATILE 
COST 100; 
CREATE OR REPLACE FUNCTION make_tile_pattern_data2(int, int, int, int, int, int, text) 
RETURNS void AS 
$$ 
declare 
xForRange bigint; 
yForRange bigint; 
begin 
xForRange := ($3 + $6 -1); 
yForRange := ($4 + $5 -1); 
insert into ssm_layout_tile_rect(ssm_layout_guid, column_span, coordinatex, coordinatey, row_span) values($7, $6, $3, $4, $5); 
FOR i IN 0..$1-1 LOOP 
FOR j IN 0..$2-1 LOOP 
if (((i >= $4 and i <= yForRange) and (j >= $3 and j <= xForRange)) = false) then 
insert into ssm_layout_tile_rect(ssm_layout_guid, column_span, coordinatex, coordinatey, row_span) values($7, 1, j, i, 1); 
end if; 
END LOOP; 
END LOOP; 
end; 
$$ 
LANGUAGE plpgsql VOLATILE 
COST 100;  

CREATE OR REPLACE FUNCTION make_tile_pattern_data3(int, int, text) 
RETURNS void AS 
$$ 
declare 
xForRange bigint; 
yForRange bigint; 
begin 
xForRange := (0 + 4 -1); 
yForRange := (0 + 2 -1); 
insert into ssm_layout_tile_rect(ssm_layout_guid, column_span, coordinatex, coordinatey, row_span) values($3, 2, 0, 0, 2); 
insert into ssm_layout_tile_rect(ssm_layout_guid, column_span, coordinatex, coordinatey, row_span) values($3, 2, 2, 0, 2); 
FOR i IN 0..$1-1 LOOP 
FOR j IN 0..$2-1 LOOP 
if (((i >= 0 and i <= yForRange) and(j >= 0 and j <= xForRange)) = false) then 
insert into ssm_layout_tile_rect(ssm_layout_guid, column_span, coordinatex, coordinatey, row_span) values($3, 1, j, i, 1); 
end if; 
END LOOP; 
END LOOP; 
end; 
$$ 
LANGUAGE plpgsql VOLATILE 
COST 100; 

open cur for select guid, parent_guid, create_date, create_time, description, name, type, update_date 
, layout_type, owner_ship, pattern_id, screen_mode, user_guid from layout_migration; 
loop 
fetch cur into ssm_guid,ssm_parent_guid,ssm_create_date,ssm_create_time,ssm_description,ssm_name,ssm_type,ssm_update_date 
, ssm_layout_type,ssm_owner_ship,ssm_pattern_id,ssm_screen_mode,ssm_user_guid; 
exit when NOT FOUND;  

if(ssm_pattern_id = 0) then 
ssm_total_columns := 1; 
ssm_total_rows := 1; 
elseif(ssm_pattern_id = 1) then 
ssm_total_columns := 2; 
ssm_total_rows := 2; 
elseif(ssm_pattern_id = 2) then 
ssm_total_columns := 3; 
ssm_total_rows := 2; 
elseif(ssm_pattern_id = 3) then 
ssm_total_columns := 3; 
ssm_total_rows := 3; 
elseif(ssm_pattern_id = 4) then 
ssm_total_columns := 4; 
ssm_total_rows := 3; 
elseif(ssm_pattern_id = 5) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 6) then 
ssm_total_columns := 5; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 7) then 
ssm_total_columns := 5; 
ssm_total_rows := 5; 
elseif(ssm_pattern_id = 8) then 
ssm_total_columns := 6; 
ssm_total_rows := 5; 
elseif(ssm_pattern_id = 9) then 
ssm_total_columns := 6; 
ssm_total_rows := 6; 
elseif(ssm_pattern_id = 10) then 
ssm_total_columns := 7; 
ssm_total_rows := 7; 
elseif(ssm_pattern_id = 11) then 
ssm_total_columns := 8; 
ssm_total_rows := 8; 
elseif(ssm_pattern_id = 12) then 
ssm_total_columns := 3; 
ssm_total_rows := 3; 
elseif(ssm_pattern_id = 13) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 14) then 
ssm_total_columns := 5; 
ssm_total_rows := 5; 
elseif(ssm_pattern_id = 15) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 16) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 17) then 
ssm_total_columns := 6; 
ssm_total_rows := 6; 
elseif(ssm_pattern_id = 18) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 19) then 
ssm_total_columns := 5; 
ssm_total_rows := 5; 
elseif(ssm_pattern_id = 20) then 
ssm_total_columns := 6; 
ssm_total_rows := 6; 
elseif(ssm_pattern_id = 21) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
elseif(ssm_pattern_id = 22) then 
ssm_total_columns := 3; 
ssm_total_rows := 3; 
elseif(ssm_pattern_id = 23) then 
ssm_total_columns := 4; 
ssm_total_rows := 4; 
else 
ssm_total_columns := 0; 
ssm_total_rows := 0; 
end if;  
insert into ssm_layout(guid, create_date, description, name, type, update_date, sequence 
, layout_type, owner_ship, screen_mode, user_guid, total_columns, total_rows, file_revision, deleted, parent_guid, entity_type, revision) 
values(ssm_guid, ssm_create_date, ssm_description, ssm_name, ssm_type, ssm_update_date, ssm_create_time 
, ssm_layout_type, ssm_owner_ship, ssm_screen_mode, ssm_user_guid, ssm_total_columns, ssm_total_rows,0,false, ssm_parent_guid,12,1); 

if(ssm_pattern_id = 0) then 
PERFORM make_tile_pattern_data1(1, 1, ssm_guid); 
elseif(ssm_pattern_id = 1) then 
PERFORM make_tile_pattern_data1(2, 2, ssm_guid); 
elseif(ssm_pattern_id = 2) then 
PERFORM make_tile_pattern_data1(2, 3, ssm_guid); 
elseif(ssm_pattern_id = 3) then 
PERFORM make_tile_pattern_data1(3, 3, ssm_guid); 
elseif(ssm_pattern_id = 4) then 
PERFORM make_tile_pattern_data1(3, 4, ssm_guid); 
elseif(ssm_pattern_id = 5) then 
PERFORM make_tile_pattern_data1(4, 4, ssm_guid); 
elseif(ssm_pattern_id = 6) then 
PERFORM make_tile_pattern_data1(4, 5, ssm_guid); 
elseif(ssm_pattern_id = 7) then 
PERFORM make_tile_pattern_data1(5, 5, ssm_guid); 
elseif(ssm_pattern_id = 8) then 
PERFORM make_tile_pattern_data1(5, 6, ssm_guid); 
elseif(ssm_pattern_id = 9) then 
PERFORM make_tile_pattern_data1(6, 6, ssm_guid); 
elseif(ssm_pattern_id = 10) then 
PERFORM make_tile_pattern_data1(7, 7, ssm_guid); 
elseif(ssm_pattern_id = 11) then 
PERFORM make_tile_pattern_data1(8, 8, ssm_guid); 
elseif(ssm_pattern_id = 12) then 
PERFORM make_tile_pattern_data2(3,3,0,0,2,2,ssm_guid); 
elseif(ssm_pattern_id = 13) then 
PERFORM make_tile_pattern_data2(4,4,0,0,3,3,ssm_guid); 
elseif(ssm_pattern_id = 14) then 
PERFORM make_tile_pattern_data2(5,5,0,0,4,4,ssm_guid); 
elseif(ssm_pattern_id = 15) then 
PERFORM make_tile_pattern_data3(4,4,ssm_guid); 
elseif(ssm_pattern_id = 16) then 
PERFORM make_tile_pattern_data2(4,4,2,2,2,2,ssm_guid); 
elseif(ssm_pattern_id = 17) then 
PERFORM make_tile_pattern_data2(6,6,0,0,5,5,ssm_guid); 
elseif(ssm_pattern_id = 18) then 
PERFORM make_tile_pattern_data2(4,4,1,1,2,2,ssm_guid); 
elseif(ssm_pattern_id = 19) then 
PERFORM make_tile_pattern_data2(5,5,1,1,3,3,ssm_guid); 
elseif(ssm_pattern_id = 20) then 
PERFORM make_tile_pattern_data2(6,6,1,1,4,4,ssm_guid); 
elseif(ssm_pattern_id = 21) then 
PERFORM make_tile_pattern_data2(4,4,0,0,4,3,ssm_guid); 
elseif(ssm_pattern_id = 22) then 
PERFORM make_tile_pattern_data2(3,3,0,0,2,2,ssm_guid); 
elseif(ssm_pattern_id = 23) then 
PERFORM make_tile_pattern_data2(4,4,0,0,3,3,ssm_guid); 
else 
ssm_total_columns := 0; 
ssm_total_rows := 0; 
end if;  

end loop; 
close cur; 

update ssm_usergroup set permission = 4294967295 where guid = (select parent_guid from ssm_user where user_id = 'admin' and deleted = false); 
update ssm_layout set parent_guid = (select guid from ssm_domain where deleted = false and parent_guid = '00000000-0000-0000-0000-000000000000') where parent_guid is null; 
update ssm_layout set type = 268435462 where type = 0; 

CREATE EXTENSION ""uuid-ossp""; 
open cur for select channel_guid, user_group_guid from usergroupmapping_migration; 
loop 
fetch cur into ssm_guid,ssm_parent_guid;  
exit when NOT FOUND; 

insert into ssm_usergroup_channel(guid, deleted, mapping_unit_type, revision, source_guid, target_guid, update_date) 
values(uuid_generate_v4(),false,2,1, ssm_guid, ssm_parent_guid, NOW()); 
end loop; 
close cur; 

open cur for select channel_guid, layout_guid, profile, index from layoutchannelmapping_migration; 
loop 
fetch cur into ssm_guid,ssm_parent_guid,ssm_profile,ssm_index;  
exit when NOT FOUND; 

insert into ssm_layout_channel(guid, index, profile, deleted, mapping_unit_type, revision, source_guid, target_guid, update_date) 
values(uuid_generate_v4(), ssm_index, ssm_profile,false,3,1, ssm_guid, ssm_parent_guid, NOW()); 
end loop; 
close cur; 

open cur for select user_group_guid, layout_guid from usergrouplayoutmapping_migration; 
loop 
fetch cur into ssm_parent_guid,ssm_guid;  
exit when NOT FOUND; 

insert into ssm_usergroup_layout(guid, deleted, mapping_unit_type, revision, source_guid, target_guid, update_date) 
values(uuid_generate_v4(),false,6,1, ssm_guid, ssm_parent_guid, NOW()); 
end loop; 
close cur; 

open cur for select rule_id, action_level, description, duration, filtering, is_enable, name 
, recovery_time, rule_type, schedule_guid from rule_migration; 
loop 
fetch cur into ssm_guid,ssm_action_level,ssm_description,ssm_duration,ssm_filtering,ssm_is_enable,ssm_name 
,ssm_recovery_time,ssm_rule_type,ssm_schedule_guid;  
exit when NOT FOUND; 

insert into ssm_rule(guid, action_level, duration, enable, recovery_time, rule_type, schedule_guid, create_date, deleted, description 
, entity_type, name, revision, type, update_date) 
values(ssm_guid, ssm_action_level, ssm_duration, ssm_is_enable, ssm_recovery_time, ssm_rule_type, ssm_schedule_guid, NOW(),false, ssm_description 
,16, ssm_name,1,268435461, NOW()); 
end loop; 
close cur; 

CREATE FUNCTION last_post(text, char) RETURNS integer AS $$  
select length($1)- length(regexp_replace($1, '.*' || $2,'')); 
$$ LANGUAGE SQL IMMUTABLE; 

CREATE TABLE ssm_rule_event_types 
( 
ssm_rule_event_guid character varying(255) NOT NULL, 
ssm_rule_guid character varying(255), 
types text 
) 
WITH( 
OIDS= FALSE 
); 

open cur for select max(source), source, rule_id from rule_event_migration group by source, rule_id; 
loop 
fetch cur into ssm_source_guid, ssm_guid, ssm_parent_guid; 
exit when NOT FOUND; 

ssm_type_array := '['; 

open cur1 for select type from rule_event_migration where source = ssm_guid and rule_id = ssm_parent_guid; 
loop 
fetch cur1 into ssm_type; 
exit when NOT FOUND; 

ssm_type_array := ssm_type_array || ssm_type || ','; 
end loop; 
close cur1; 

ssm_type_array := substring(ssm_type_array from 0 for last_post(ssm_type_array, ',')); 
ssm_type_array := ssm_type_array || ']'; 

insert into ssm_rule_event_types(ssm_rule_event_guid, ssm_rule_guid, types) values(ssm_source_guid, ssm_parent_guid, ssm_type_array); 

end loop; 
close cur; 

open cur for select distinct source, source_parent, rule_id, b.types from rule_event_migration as a join ssm_rule_event_types as b on a.source = b.ssm_rule_event_guid and a.rule_id = b.ssm_rule_guid;  
loop 
fetch cur into ssm_guid, ssm_parent_guid,ssm_source_guid,ssm_type_array;  
exit when NOT FOUND; 

insert into ssm_rule_event(source, source_parent, ssm_rule_guid, event_types, event_guid) 
values(ssm_guid, ssm_parent_guid, ssm_source_guid, ssm_type_array, uuid_generate_v4()); 
end loop; 
close cur; 

update ssm_rule_event set source_server_guid = (select server_guid from ssm_device_base_entity where guid = source) where source_server_guid is null; 
update ssm_rule_event set source_server_guid = (select guid from ssm_device_base_entity where guid = source and type = 4097) where source_server_guid is null; 
update ssm_rule_event set source_server_guid = (select parent_guid from ssm_device_base_entity where guid = source and entity_type = 6) where source_server_guid is null; 

drop table ssm_rule_event_types; 
drop function last_post(text, character); 
drop function make_tile_pattern_data1(int, int, text); 
drop function make_tile_pattern_data2(int, int, int, int, int, int, text); 
drop function make_tile_pattern_data3(int, int, text); 

open cur for select action, actuator_type, parameter, target, target_parent, rule_id from rule_action_migration where action not in(0,1,2,3,4,5,9,15);  
loop 
fetch cur into ssm_action,ssm_actuator_type,ssm_type_array,ssm_target,ssm_target_parent,ssm_parent_guid;  
exit when NOT FOUND; 

insert into ssm_action(guid, action, actuator_type, parameter, target, target_parent, parent_guid, deleted, entity_type, create_date, revision, update_date) 
values(uuid_generate_v4(), ssm_action-1, ssm_actuator_type, ssm_type_array, ssm_target, ssm_target_parent, ssm_parent_guid,false,30, now(),1, now()); 

end loop; 
close cur; 

DROP EXTENSION ""uuid-ossp""; 
end; 
$BODY$ 
LANGUAGE plpgsql VOLATILE 
COST 100; 
";

        //for recording/web server and channel migration script
        private readonly string MIGRATION_SCRIPT = 
@"create or replace function migration_component_channel() 
  RETURNS void AS 
$BODY$ 
declare 
ssm_guid text; 
ssm_capability bigint; 
ssm_create_date date; 
ssm_deleted boolean; 
ssm_description text; 
ssm_extension boolean; 
ssm_name text; 
ssm_name2 text; 
ssm_oid text; 
ssm_parent_guid text; 
ssm_recorder_type bigint; 
ssm_type bigint; 
ssm_update_date date; 
ssm_peer_address text; 
ssm_id text; 
ssm_password text; 
ssm_address_type bigint; 
ssm_dev_protocol_type bigint; 
ssm_mac_address text; 
ssm_med_protocol_type bigint; 
ssm_model_name text; 
ssm_model_type text; 
ssm_vendor_name text; 
ssm_version text; 
ssm_ddnsid text; 
ssm_http text; 
ssm_https text; 
ssm_rtsp text; 
ssm_tcp text; 
ssm_wan text; 
ssm_http_port bigint; 
ssm_https_port bigint; 
ssm_rtsp_port bigint; 
ssm_tcp_port bigint; 
ssm_wan_port bigint; 
 
ssm_configurable boolean; 
ssm_disable boolean; 
ssm_external_id text; 
ssm_password1 text; 
ssm_password2 text; 
ssm_password3 text; 
ssm_ordering bigint; 
ssm_active_monitor_cnt bigint; 
ssm_column_count bigint; 
ssm_cuda_decoder_cap boolean; 
ssm_cuda_decoder_channel bigint; 
ssm_decoder_type bigint; 
ssm_displayosd bigint; 
ssm_last_wall_mode_guid text; 
ssm_last_wall_mode_type bigint; 
ssm_license_channel bigint; 
ssm_low_count bigint; 
ssm_map_tile_size bigint; 
ssm_max_monitor_cnt bigint; 
ssm_max_port_cnt bigint; 
ssm_osd_icon_size bigint; 
ssm_osd_text_size bigint; 
ssm_pc_spec text; 
ssm_tile_pattern_cap bigint; 
ssm_use_cuda_decoder boolean; 
ssm_useiframe bigint; 
ssm_use_low_resolution bigint; 
ssm_user_group_guid text; 
ssm_video_buffer bigint; 
ssm_wall_osd_flag text; 
ssm_wall_pattern text; 
ssm_wall_type bigint; 
ssm_bias bigint; 
ssm_end_dst text; 
ssm_gmt bigint; 
ssm_start_dst text; 
ssm_use_dst boolean; 
ssm_user_authority_key text; 
ssm_create_time bigint; 
 
ssm_sub_type bigint; 
ssm_high bigint; 
ssm_medium bigint; 
ssm_low bigint; 
ssm_record bigint; 
ssm_video_on boolean; 
ssm_audio_on boolean; 
ssm_covert boolean; 
 
ssm_angle float; 
ssm_frame_rate bigint; 
ssm_install_type bigint; 
ssm_lens_type bigint; 
ssm_mask_list text; 
ssm_media_protocol bigint; 
ssm_parent_type bigint; 
ssm_profile_type bigint; 
ssm_ptz_cap bigint; 
ssm_relay_type bigint; 
ssm_short_cut text; 
ssm_activated boolean; 
ssm_decoder_guid text; 
ssm_decoder_monitor_index bigint; 
ssm_monitor_source_type bigint; 
ssm_source_index bigint; 
ssm_source_name text; 
ssm_wall_monitor_index bigint; 
 
ssm_domain_guid text; 
ssm_server_guid text; 
	 
cur refcursor; 
begin 
ssm_domain_guid := (select guid from ssm_domain where deleted = false and parent_guid = '00000000-0000-0000-0000-000000000000'); 
ssm_server_guid := (select guid from ssm_local_server); 
 
open cur for select guid,capability,create_date,deleted,description,extension,name,name2,oid,parent_guid,recorder_type,type,update_date,peer_address,id 
,password,address_type,dev_protocol_type,mac_address,med_protocol_type,model_name,model_type,vendor_name,version,ddnsid,http,https,rtsp,tcp,wan 
,http_port,https_port,rtsp_port,tcp_port,wan_port,configurable,disable,external_id,password1,password2,password3,ordering,active_monitor_cnt,column_count 
,cuda_decoder_cap,cuda_decoder_channel,decoder_type,displayosd,last_wall_mode_guid,last_wall_mode_type,license_channel,low_count,map_tile_size,max_monitor_cnt 
,max_port_cnt,osd_icon_size,osd_text_size,pc_spec,tile_pattern_cap,use_cuda_decoder,useiframe,use_low_resolution,user_group_guid,video_buffer,wall_osd_flag 
,wall_pattern,wall_type,bias,end_dst,gmt,start_dst,use_dst,user_authority_key,create_time  
from component_migration; 
loop 
fetch cur into ssm_guid,ssm_capability,ssm_create_date,ssm_deleted,ssm_description,ssm_extension,ssm_name,ssm_name2,ssm_oid,ssm_parent_guid,ssm_recorder_type,ssm_type 
,ssm_update_date,ssm_peer_address,ssm_id,ssm_password,ssm_address_type,ssm_dev_protocol_type,ssm_mac_address,ssm_med_protocol_type,ssm_model_name,ssm_model_type,ssm_vendor_name 
,ssm_version,ssm_ddnsid,ssm_http,ssm_https,ssm_rtsp,ssm_tcp,ssm_wan,ssm_http_port,ssm_https_port,ssm_rtsp_port,ssm_tcp_port,ssm_wan_port,ssm_configurable,ssm_disable,ssm_external_id 
,ssm_password1,ssm_password2,ssm_password3,ssm_ordering,ssm_active_monitor_cnt,ssm_column_count,ssm_cuda_decoder_cap,ssm_cuda_decoder_channel,ssm_decoder_type,ssm_displayosd 
,ssm_last_wall_mode_guid,ssm_last_wall_mode_type,ssm_license_channel,ssm_low_count,ssm_map_tile_size,ssm_max_monitor_cnt,ssm_max_port_cnt,ssm_osd_icon_size,ssm_osd_text_size 
,ssm_pc_spec,ssm_tile_pattern_cap,ssm_use_cuda_decoder,ssm_useiframe,ssm_use_low_resolution,ssm_user_group_guid,ssm_video_buffer,ssm_wall_osd_flag,ssm_wall_pattern,ssm_wall_type 
,ssm_bias,ssm_end_dst,ssm_gmt,ssm_start_dst,ssm_use_dst,ssm_user_authority_key,ssm_create_time; 
exit when NOT FOUND; 
		 
insert into ssm_device_base_entity (guid,capability,create_date,deleted,description,extension,name,name2,oid,parent_guid,recorder_type,type,update_date,peer_address,id 
,password,address_type,dev_protocol_type,mac_address,med_protocol_type,model_name,model_type,vendor_name,version,ddnsid,http,https,rtsp,tcp,wan,http_port,https_port 
,rtsp_port,tcp_port,wan_port,fail_over,sequence,domain_guid,entity_type,revision,replicated_date,device_id) values (ssm_guid,ssm_capability,ssm_create_date,ssm_deleted 
,ssm_description,ssm_extension,ssm_name,ssm_name2,ssm_oid,ssm_server_guid,ssm_recorder_type,ssm_type,ssm_update_date,ssm_peer_address,ssm_id,ssm_password,ssm_address_type 
,ssm_dev_protocol_type,ssm_mac_address,ssm_med_protocol_type,ssm_model_name,ssm_model_type,ssm_vendor_name,ssm_version,ssm_ddnsid,ssm_http,ssm_https,ssm_rtsp,ssm_tcp 
,ssm_wan,ssm_http_port,ssm_https_port,ssm_rtsp_port,ssm_tcp_port,ssm_wan_port,0,ssm_create_time,ssm_domain_guid,6,1,NOW(),ssm_mac_address); 
 
insert into ssm_component (guid,configurable,disable,external_id,password1,password2,password3,ordering,active_monitor_cnt,column_count 
,cuda_decoder_cap,cuda_decoder_channel,decoder_type,displayosd,last_wall_mode_guid,last_wall_mode_type,license_channel,low_count,map_tile_size,max_monitor_cnt 
,max_port_cnt,osd_icon_size,osd_text_size,pc_spec,tile_pattern_cap,use_cuda_decoder,useiframe,use_low_resolution,user_group_guid,video_buffer,wall_osd_flag 
,wall_pattern,wall_type,bias,end_dst,gmt,start_dst,use_dst,user_authority_key) values (ssm_guid,ssm_configurable,ssm_disable,ssm_external_id 
,ssm_password1,ssm_password2,ssm_password3,ssm_ordering,ssm_active_monitor_cnt,ssm_column_count,ssm_cuda_decoder_cap,ssm_cuda_decoder_channel,ssm_decoder_type,ssm_displayosd 
,ssm_last_wall_mode_guid,ssm_last_wall_mode_type,ssm_license_channel,ssm_low_count,ssm_map_tile_size,ssm_max_monitor_cnt,ssm_max_port_cnt,ssm_osd_icon_size,ssm_osd_text_size 
,ssm_pc_spec,ssm_tile_pattern_cap,ssm_use_cuda_decoder,ssm_useiframe,ssm_use_low_resolution,ssm_user_group_guid,ssm_video_buffer,ssm_wall_osd_flag,ssm_wall_pattern,ssm_wall_type 
,ssm_bias,ssm_end_dst,ssm_gmt,ssm_start_dst,ssm_use_dst,ssm_user_authority_key); 
 
end loop; 
close cur; 
 
open cur for select guid,capability,create_date,deleted,description,extension,name,name2,oid,parent_guid,type,update_date,peer_address,id,password,address_type,dev_protocol_type 
,mac_address,med_protocol_type,model_name,model_type,vendor_name,version,ddnsid,http,https,rtsp,tcp,wan,http_port,https_port,rtsp_port,tcp_port,wan_port 
,sub_type,high,medium,low,record,video_on,audio_on,covert,create_time,disable,external_id,ordering,angle,frame_rate,install_type,lens_type,mask_list,media_protocol 
,parent_type,profile_type,ptz_cap,relay_type,short_cut,activated,decoder_guid,decoder_monitor_index,monitor_source_type,source_index,source_name,wall_monitor_index  
from channel_migration where mac_address != ''; 
loop 
fetch cur into ssm_guid,ssm_capability,ssm_create_date,ssm_deleted,ssm_description,ssm_extension,ssm_name,ssm_name2,ssm_oid,ssm_parent_guid,ssm_type,ssm_update_date,ssm_peer_address,ssm_id 
,ssm_password,ssm_address_type,ssm_dev_protocol_type,ssm_mac_address,ssm_med_protocol_type,ssm_model_name,ssm_model_type,ssm_vendor_name,ssm_version,ssm_ddnsid,ssm_http,ssm_https 
,ssm_rtsp,ssm_tcp,ssm_wan,ssm_http_port,ssm_https_port,ssm_rtsp_port,ssm_tcp_port,ssm_wan_port,ssm_sub_type,ssm_high,ssm_medium,ssm_low,ssm_record,ssm_video_on,ssm_audio_on,ssm_covert 
,ssm_create_time,ssm_disable,ssm_external_id,ssm_ordering,ssm_angle,ssm_frame_rate,ssm_install_type,ssm_lens_type,ssm_mask_list,ssm_media_protocol,ssm_parent_type,ssm_profile_type 
,ssm_ptz_cap,ssm_relay_type,ssm_short_cut,ssm_activated,ssm_decoder_guid,ssm_decoder_monitor_index,ssm_monitor_source_type,ssm_source_index,ssm_source_name,ssm_wall_monitor_index; 
exit when NOT FOUND; 
		 
insert into ssm_device_base_entity (guid,capability,create_date,deleted,description,extension,name,name2,oid,parent_guid,type,update_date,peer_address,id,password,address_type,dev_protocol_type 
,mac_address,med_protocol_type,model_name,model_type,vendor_name,version,ddnsid,http,https,rtsp,tcp,wan,http_port,https_port,rtsp_port,tcp_port,wan_port,fail_over,sequence 
,domain_guid,entity_type,revision,replicated_date,sub_type,high,medium,low,record,video_on,audio_on,covert,server_guid,device_id,site_guid) values (ssm_guid,ssm_capability,ssm_create_date 
,ssm_deleted,ssm_description,ssm_extension,ssm_name,ssm_name2,ssm_oid,ssm_parent_guid,ssm_type,ssm_update_date,ssm_peer_address,ssm_id,ssm_password,ssm_address_type 
,ssm_dev_protocol_type,ssm_mac_address,ssm_med_protocol_type,ssm_model_name,ssm_model_type,ssm_vendor_name,ssm_version,ssm_ddnsid,ssm_http,ssm_https,ssm_rtsp,ssm_tcp,ssm_wan 
,ssm_http_port,ssm_https_port,ssm_rtsp_port,ssm_tcp_port,ssm_wan_port,0,ssm_create_time,ssm_domain_guid,7,1,NOW(),ssm_sub_type,ssm_high,ssm_medium,ssm_low,ssm_record,ssm_video_on 
,ssm_audio_on,ssm_covert,ssm_server_guid,ssm_mac_address,(select site_guid from sitemapping_migration where channel_guid = ssm_guid limit 1)); 
			 
insert into ssm_channel (guid,disable,external_id,ordering,angle,frame_rate,install_type,lens_type,mask_list,media_protocol,parent_type,profile_type,ptz_cap,relay_type,short_cut 
,activated,decoder_guid,decoder_monitor_index,monitor_source_type,source_index,source_name,wall_monitor_index) values (ssm_guid,ssm_disable,ssm_external_id,ssm_ordering 
,ssm_angle,ssm_frame_rate,ssm_install_type,ssm_lens_type,ssm_mask_list,ssm_media_protocol,ssm_parent_type,ssm_profile_type,ssm_ptz_cap,ssm_relay_type,ssm_short_cut,ssm_activated 
,ssm_decoder_guid,ssm_decoder_monitor_index,ssm_monitor_source_type,ssm_source_index,ssm_source_name,ssm_wall_monitor_index); 
 
end loop; 
close cur; 
     
end; 
$BODY$ 
LANGUAGE plpgsql VOLATILE 
COST 100;   
   
";


        /// <summary>
        /// Creates update_oid. It groups undeleted entities of types 8192, 8193 and 8194 by type
        /// and device_id, under undeleted parents that sit below the ssm_local_server guid. There
        /// are two passes: one for parents with recorder_type 5 and one for parents with
        /// recorder_type 1 or 3. A group of one row gets a fixed oid for its type, and larger
        /// groups are renumbered row by row.
        /// </summary>
        private readonly string UPDATE_OID_SCRIPT =
@"CREATE OR REPLACE FUNCTION update_oid() 
RETURNS void AS 
$BODY$ 
declare 
ssm_guid text; 
ssm_device_id text; 
ssm_sub_string text; 
ssm_count bigint; 
ssm_type bigint; 
ssm_number bigint; 
ssm_oid text; 
cur refcursor; 
cur2 refcursor; 
begin 
-- for camera, sensor, relay 
open cur for select count(device_id), type, device_id from ssm_device_base_entity 
where parent_guid in (select guid from ssm_device_base_entity where recorder_type = 5 and parent_guid = (select guid from ssm_local_server) and deleted = false) and (type = 8192 or type = 8193 or type = 8194) and deleted = false group by type, device_id; 
loop 
fetch cur into ssm_count, ssm_type, ssm_device_id; 
exit when NOT FOUND; 
	
if(ssm_count = 1) then 
if (ssm_type = 8192) then 
update ssm_device_base_entity set oid = '000100010000' where device_id = ssm_device_id and type = 8192 and deleted = false; 
elseif(ssm_type = 8193) then 
update ssm_device_base_entity set oid = '000400010000' where device_id = ssm_device_id and type = 8193 and deleted = false; 
else 
update ssm_device_base_entity set oid = '000500010000' where device_id = ssm_device_id and type = 8194 and deleted = false; 
end if; 
else 
ssm_number := 1; 
if (ssm_type = 8192) then 
open cur2 for select guid, substring(oid,12,1) from ssm_device_base_entity where device_id = ssm_device_id and type = 8192 and deleted = false; 
elseif(ssm_type = 8193) then 
open cur2 for select guid, substring(oid,12,1) from ssm_device_base_entity where device_id = ssm_device_id and type = 8193 and deleted = false; 
else 
open cur2 for select guid, substring(oid, 12,1) from ssm_device_base_entity where device_id = ssm_device_id and type = 8194 and deleted = false; 
end if; 
 
loop 
fetch cur2 into ssm_guid, ssm_sub_string; 
exit when NOT FOUND; 
 
if (ssm_type = 8192) then 
ssm_oid := '0001'||lpad(ssm_number::text, 4, '0')||'0000'; 
	ssm_sub_string := '1'; 
elseif(ssm_type = 8193) then 
ssm_oid := '0004000'||ssm_sub_string||'0000'; 
else 
ssm_oid := '0005000'||ssm_sub_string||'0000'; 
end if; 
 
if (ssm_sub_string != '0') then 
update ssm_device_base_entity set oid = ssm_oid where guid = ssm_guid; 
ssm_number := ssm_number + 1; 
end if; 
 
end loop; 
close cur2; 
end if; 
 
end loop; 
close cur; 
 
-- for NVR or DVR 
open cur for select count(device_id), type, device_id from ssm_device_base_entity 
	where parent_guid in (select guid from ssm_device_base_entity where (recorder_type = 1 or recorder_type = 3) and parent_guid = (select guid from ssm_local_server) and deleted = false) and (type = 8192 or type = 8193 or type = 8194) and deleted = false group by type, device_id; 
loop 
fetch cur into ssm_count, ssm_type, ssm_device_id; 
exit when NOT FOUND; 
 
if(ssm_count = 1) then 
if (ssm_type = 8192) then 
update ssm_device_base_entity set oid = '000100010000' where device_id = ssm_device_id and type = 8192 and deleted = false; 
elseif(ssm_type = 8193) then 
update ssm_device_base_entity set oid = '000400010000' where device_id = ssm_device_id and type = 8193 and deleted = false; 
else 
update ssm_device_base_entity set oid = '000500010000' where device_id = ssm_device_id and type = 8194 and deleted = false; 
end if; 
else 
if (ssm_type = 8192) then 
open cur2 for select guid, substring(oid,18,1) from ssm_device_base_entity where device_id = ssm_device_id and type = 8192 and deleted = false; 
elseif(ssm_type = 8193) then 
open cur2 for select guid, substring(oid,18,1) from ssm_device_base_entity where device_id = ssm_device_id and type = 8193 and deleted = false; 
else 
open cur2 for select guid, substring(oid,18,1) from ssm_device_base_entity where device_id = ssm_device_id and type = 8194 and deleted = false; 
end if; 
 
loop 
fetch cur2 into ssm_guid, ssm_sub_string; 
exit when NOT FOUND; 
 
if (ssm_type = 8192) then 
if(ssm_sub_string = '0') then 
	ssm_oid := '000100100000'; 
else 
ssm_oid := '0001000'||ssm_sub_string||'0000'; 
end if; 
 
elseif(ssm_type = 8193) then 
ssm_oid := '0004000'||ssm_sub_string||'0000'; 
else 
ssm_oid := '0005000'||ssm_sub_string||'0000'; 
end if; 
 
update ssm_device_base_entity set oid = ssm_oid where guid = ssm_guid; 
 
end loop; 
close cur2; 
end if; 
 
end loop; 
close cur; 
 
end; 
$BODY$ 
LANGUAGE plpgsql VOLATILE 
COST 100;   
   
";
        /// <summary>
        /// Stores the settings and builds the connection string only; no connection is opened until
        /// create().
        /// </summary>
        public Database(int dbPort, string dbName, string dbUser, string dbPassword)
        {
            DbPort = dbPort;
            DbName = dbName;
            DbUser = dbUser;
            DbPassword = dbPassword;
            // Always connects to localhost. Timeout and CommandTimeout are in seconds, so each
            // connect attempt and each statement, including a whole migration function call, may
            // take up to 360 seconds.
            ConnString = new NpgsqlConnectionStringBuilder { Host = "localhost", Port = DbPort, Username = DbUser, Password = DbPassword, Database = DbName, Timeout = 360, CommandTimeout = 360 }.ConnectionString;
        }

        /// <summary>
        /// Opens a new connection on every call and replaces conn and trans, so one call must come
        /// before any check, restore or migrate method.
        /// </summary>
        public void create()
        {
            conn = new NpgsqlConnection(ConnString);
            conn.Open();
            // Every later command runs on conn while this transaction is open, and its work
            // becomes permanent only when commit or commitAgain runs.
            trans = conn.BeginTransaction();       
        }

        /// <summary>
        /// Only closes the connection; work done since the last commit or commitAgain is not
        /// committed by this call.
        /// </summary>
        public void close()
        {
            conn.Close();
        }

        /// <summary>
        /// Ends the transaction without beginning another, so afterwards trans refers to a
        /// completed transaction; call create() again before more work that needs one.
        /// </summary>
        public void commit()
        {
            trans.Commit();
        }
        
        /// <summary>
        /// Lets a stage be made permanent while keeping a transaction open for the next stage. The
        /// drop methods, check methods and migrate methods all depend on it.
        /// </summary>
        public void commitAgain()
        {
            trans.Commit();
            // Replaces trans so that later commands and a later commit or rollback act on the new
            // transaction.
            trans = conn.BeginTransaction();       
        }

        /// <summary>
        /// Undoes only the work since the last commitAgain, because earlier stages are already
        /// committed.
        /// </summary>
        public void rollback()
        {
            trans.Rollback();
        }

        /// <summary>
        /// Dumps only the component_migration and channel_migration tables in pg_dump's custom
        /// format (-Fc), which is the format pg_restore reads in restoreBackupFile.
        /// </summary>
        internal void dumpScriptFile(string outputFolder, string ipAddress, string comment)
        {
            // The folder is created if it is missing, so that pg_dump can write its file there.
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }
            // The output file name joins the folder, the ipAddress and the comment. For example,
            // folder out, ipAddress a and comment b give out\a_b.backup. The database name is the
            // last argument.
            ExportTask.runExternal(getPostgreBinDirectory() + @"\pg_dump.exe", String.Format(@"-p {0} -U {1} -t component_migration -t channel_migration -Fc -f ""{2}\{3}_{4}.backup"" {5}",
            DbPort, DbUser, outputFolder, ipAddress, comment, DbName));
        }

        /// <summary>
        /// Drops both sets of staging tables and commits, and then restores the file into the same
        /// database.
        /// </summary>
        internal void restoreBackupFile(string fileName)
        {
            dropMigrationTables();
            // The drops are committed before pg_restore starts. DROP TABLE holds its lock until
            // commit, and pg_restore runs in a separate process on its own connection.
            dropDomainMigrationTables();
            // The existence check comes after the drops, so a missing file still leaves the
            // staging tables removed.
            if (!File.Exists(fileName))
            {
                throw new Exception("SM Migration file does not exist");
            }

            // -x skips privilege restoring. The restore runs through ExportTask.runExternal rather
            // than through conn.
            ExportTask.runExternal(getPostgreBinDirectory() + @"\pg_restore.exe", String.Format(
                @"-p {0} -U {1} -d {2} -x ""{3}""",
                DbPort, DbUser, DbName, fileName));
        }
        /// <summary>
        /// Reuses one command object, changing only CommandText, to drop the three component
        /// staging tables in order. It then commits through commitAgain.
        /// </summary>
        private void dropMigrationTables()
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = DROP_COMPONENT_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_CHANNEL_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_SITECHANNEL_MAPPING_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
            }
            // Commits the drops together with anything else still pending in the current
            // transaction. migrate() uses this to commit its update_oid and additional_script
            // work.
            commitAgain();
        }

        /// <summary>
        /// Drops the ten domain staging tables in one transaction and commits them, along with any
        /// other work still pending.
        /// </summary>
        private void dropDomainMigrationTables()
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = DROP_USERGROUP_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_USERGROUPCHANNEL_MAPPING_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_USER_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_SITE_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_LAYOUT_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_LAYOUTCHANNEL_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_USERGROUPLAYOUT_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_RULE_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_RULE_EVENT_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DROP_RULE_ACTION_MIGRATION_TABLE;
                cmd.ExecuteNonQuery();
            }
            // When called from migrateDomain, this commit follows the one that saved the domain
            // data, so the two stages are committed separately.
            commitAgain();
        }

        /// <summary>
        /// Finds the folder holding pg_dump.exe and pg_restore.exe. When PGPASSFILE is set, the
        /// folder that contains that file is used; otherwise a fixed installation path is returned.
        /// </summary>
        public static string getPostgreBinDirectory()
        {
            string ret = null;

            string PGPASSFILE = Environment.GetEnvironmentVariable("PGPASSFILE");
            if (PGPASSFILE == null)
            {
                ret = @"C:\Program Files\Wisenet\SSM Server\SystemManager\PostgreSQL\bin";
            }
            else
            {
                // Directory.GetParent gives the folder that holds the file. For example, a
                // PGPASSFILE of D:\pg\bin\pgpass.conf gives D:\pg\bin.
                ret = Directory.GetParent(PGPASSFILE).ToString();
            }

            return ret;
        }

        /// <summary>
        /// Copies components and channels, commits, renumbers oids, runs the extra fixes, and then
        /// drops the staging tables and commits again. It needs create() first and a restored
        /// component_migration and channel_migration.
        /// </summary>
        internal void migrate()
        {
            try
            {
                // Installs migration_component_channel. Each component_migration row becomes an
                // ssm_device_base_entity row with entity_type 6. Its parent_guid is replaced by
                // the ssm_local_server guid, its sequence is taken from create_time and its
                // device_id from mac_address, and an ssm_component row is added under the same
                // guid. Each channel_migration row becomes an entity with entity_type 7 that keeps
                // its own parent_guid and gets server_guid from ssm_local_server, with an
                // ssm_channel row under the same guid.
                using (NpgsqlCommand cmd = new NpgsqlCommand(MIGRATION_SCRIPT, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(EXECUTE_MIGRATION_SCRIPT, conn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // The domain and server guids are read with scalar subqueries, which raise an
                    // error if they return more than one row. A channel whose mac_address is null
                    // is skipped as well as an empty one, because null != '' is not true. A
                    // channel with no sitemapping_migration row gets a null site_guid.
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(DROP_MIGRATION_SCRIPT, conn))
                {
                    // Dropping the function does not touch the rows it inserted; those stay in the
                    // open transaction until the next line commits them.
                    cmd.ExecuteNonQuery();
                }

                // Commits the copied components and channels on their own. If a later step throws,
                // these rows stay committed while the oid and additional updates remain
                // uncommitted in trans.
                commitAgain();

                // Renumbering reads the entities just committed: it only considers children of
                // undeleted recorder_type 1, 3 or 5 entities whose parent_guid is the local server
                // guid, which the copy above gave every component.
                using (NpgsqlCommand cmd = new NpgsqlCommand(UPDATE_OID_SCRIPT, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(EXECUTE_UPDATE_OID_SCRIPT, conn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Example: in a recorder_type 5 pass, three type 8192 rows sharing one
                    // device_id become 000100010000, 000100020000 and 000100030000. The counter is
                    // padded to four digits and goes up after each update. Types 8193 and 8194
                    // instead reuse the 12th oid character and skip rows where it is 0. The cursor
                    // has no ORDER BY, so which row gets which number follows the order PostgreSQL
                    // returns.
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(DROP_UPDATE_OID_SCRIPT, conn))
                {
                    // In the recorder_type 1 or 3 pass, the 18th oid character is reused for all
                    // three types and every row is updated. A type 8192 row whose character is 0
                    // gets a separate fixed oid.
                    cmd.ExecuteNonQuery();
                }

                // Runs after update_oid in the same transaction, so both sets of changes are
                // committed together by dropMigrationTables.
                using (NpgsqlCommand cmd = new NpgsqlCommand(ADDITIONAL_SCRIPT, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(EXECUTE_ADDITIONAL_SCRIPT, conn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Each source_server_guid update only touches rows that are still null, so the
                    // first lookup that finds a value wins. The order is the source entity's
                    // server_guid, then the source's own guid when its type is 4097, then its
                    // parent_guid when its entity_type is 6.
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(DROP_ADDITIONAL_SCRIPT, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                // Drops the component staging tables and commits everything done since the commit
                // above.
                dropMigrationTables();
            }
            catch (Exception e)
            {
                Console.WriteLine("some Error " + e.Message);
                // Rethrows after printing; no rollback happens here, so trans is left for the
                // caller to roll back or close.
                throw e;
            }
        }

        /// <summary>
        /// Copies user groups, users, sites, layouts, mappings and rules from the domain staging
        /// tables in one function call, commits, and then drops those tables. It needs create()
        /// first, and isRestoreDomainAvailable has normally cleared the live rows beforehand.
        /// </summary>
        internal void migrateDomain()
        {
            try
            {
                // Installs migration_domain. It copies usergroup_migration into ssm_usergroup
                // under the domain guid, and user_migration into ssm_user, where name becomes
                // user_id and user_name becomes name. site_migration goes into ssm_site, with
                // sites flagged top placed under the domain and the rest under parent_site_guid.
                // It then copies layouts with their tiles, the three mapping tables with new
                // uuid_generate_v4 guids, rules, rule events and rule actions. Actions 0 to 5, 9
                // and 15 are skipped, and the rest are stored with action reduced by one.
                using (NpgsqlCommand cmd = new NpgsqlCommand(MIGRATION_DOMAIN_SCRIPT, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                // After the copies, the function raises the permission of the user group that
                // holds the undeleted admin user, gives layouts without a parent the domain guid,
                // and replaces layout type 0. It runs CREATE EXTENSION for uuid-ossp with no
                // if-not-exists clause and drops the extension at the end, so the call fails if
                // the extension is already installed.
                using (NpgsqlCommand cmd = new NpgsqlCommand(EXECUTE_MIGRATION_DOMAIN_SCRIPT, conn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Each layout's pattern_id sets total_columns and total_rows, with ids outside
                    // 0 to 23 giving 0 and no tiles. make_tile_pattern_data1(rows, cols) writes
                    // one 1x1 tile per cell. make_tile_pattern_data2(rows, cols, x, y, rowSpan,
                    // colSpan) writes one large tile at x, y and 1x1 tiles for the cells it does
                    // not cover. For example, pattern 12 calls data2(3,3,0,0,2,2), which gives one
                    // 2x2 tile plus five 1x1 tiles.
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(DROP_MIGRATION_DOMAIN_SCRIPT, conn))
                {
                    // Rule event types are grouped by source and rule_id into a bracketed list.
                    // For types 3 and 5, the loop builds [3,5, then last_post finds the last comma
                    // at position 5, substring from 0 for 5 keeps [3,5, and appending ] gives
                    // [3,5]. The lists go into a scratch table that is joined back to write one
                    // ssm_rule_event per distinct source, source_parent and rule_id, and the
                    // scratch table is dropped afterwards.
                    cmd.ExecuteNonQuery();
                }
                // Commits the domain data first, so that dropDomainMigrationTables commits the
                // staging drops as a separate stage.
                commitAgain();
                dropDomainMigrationTables();
            }
            catch (Exception e)
            {
                Console.WriteLine("some Error " + e.Message);
                // Rethrows after printing; the transaction is not rolled back here.
                throw e;
            }
        }

        /// <summary>
        /// Returns true or throws. When the staging data contains recorder_type 5 rows, the live
        /// recording servers are checked and flagged deleted; otherwise the restore is only refused
        /// when staged components already exist live.
        /// </summary>
        internal bool isRestoreAvailable()
        {
            bool ret = true;
            bool isMigrated = false;

            
            try
            {
                // Runs against component_migration, so this only succeeds after a restore has
                // created that table.
                using (NpgsqlCommand cmd = new NpgsqlCommand(CHECK_MIGRATION_COMPONENT_RECORDING_SERVER_EXISTS, conn))
                {
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            isMigrated = true;
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Any failure of the probe, such as a missing table, is replaced by this message.
                // Exceptions from the check methods below are outside the try and keep their own
                // messages.
                throw new Exception("Migration table does not exist. You need to check that SM database file is properly exported.");
            }
            
            if (isMigrated)
            {
                // This branch writes to the database: it flags recording servers deleted and
                // commits them before returning.
                checkCurrentRecordingServer();
            }
            else
            {
                // This branch only reads, and throws if any staged component is already live and
                // undeleted.
                checkAlreadyMigrated();
            }
            // ret is never changed, so a normal return always gives true; refusal is signalled
            // only by an exception.
            return ret;
        }

        /// <summary>
        /// Returns true or throws. The domain staging table must exist and contain at least one
        /// user group, and checkCurrentDomain then clears the live groups, sites and users.
        /// </summary>
        internal bool isRestoreDomainAvailable()
        {
            bool ret = true;

            bool isMigrated = false;
            try
            {

                // Probes usergroup_migration only; the other domain staging tables are not checked
                // here.
                using (NpgsqlCommand cmd = new NpgsqlCommand(CHECK_MIGRATION_DOMAIN_EXISTS, conn))
                {
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            isMigrated = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Replaces any probe failure, such as a missing table, with a fixed message.
                throw new Exception("Migration table does not exist. You need to check that SM database file is properly exported.");
            }

            if (isMigrated)
            {
                checkCurrentDomain();
            }
            else
            {
                // An empty usergroup_migration table is refused with the same message as a missing
                // one.
                throw new Exception("Migration table does not exist. You need to check that SM database file is properly exported.");
            }


            return ret;
        }

        /// <summary>
        /// Read-only guard for restores without recording servers: if any guid in
        /// component_migration already exists as an undeleted live entity, copying it again would
        /// duplicate the guid, so the restore stops.
        /// </summary>
        private void checkAlreadyMigrated()
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(CHECK_MIGRATION_COMPONENT_EXISTS, conn))
            {
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        throw new Exception("The component is already migrated");
                    }
                }
            }
        }

        /// <summary>
        /// Refuses to continue if a staged recording server is already live and undeleted.
        /// Otherwise it flags every recorder_type 5 entity deleted and commits, so the flags stay
        /// even if the later copy fails.
        /// </summary>
        private void checkCurrentRecordingServer()
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(CHECK_MIGRATION_RECORDING_SERVER_EXISTS, conn))
            {
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        throw new Exception("The recording server is already migrated");
                    }
                }
            }


            // Runs only after the guard above found no overlap, so no staged guid is among the
            // rows being flagged.
            using (NpgsqlCommand cmd = new NpgsqlCommand(UPDATE_RECORDING_SERVER_DELETED, conn))
            {
                cmd.ExecuteNonQuery();
            }
            // Committed immediately; a later rollback cannot restore the flagged recording
            // servers.
            commitAgain();
        }

        /// <summary>
        /// Uses any already deleted user group as the sign of an earlier domain migration.
        /// Otherwise it flags all groups and sites deleted, removes all users and commits before
        /// anything is copied.
        /// </summary>
        private void checkCurrentDomain()
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(CHECK_MIGRATION_DOMAIN, conn))
            {
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // A second run stops here, because the first run left every user group
                        // flagged deleted.
                        throw new Exception("Domain is already migrated");
                    }
                }
            }

            using (NpgsqlCommand cmd = new NpgsqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = UPDATE_USERGROUP_DELETED;
                cmd.ExecuteNonQuery();
                cmd.CommandText = UPDATE_SITE_DELETED;
                cmd.ExecuteNonQuery();
                cmd.CommandText = DELETE_USER;
                // Truncate removes every user row. It happens inside trans, so it takes effect
                // only with the commit below.
                cmd.ExecuteNonQuery();
            }
            // Commits the flags and the truncate before migrateDomain runs, so a failed copy
            // afterwards leaves the live groups and sites flagged and no users.
            commitAgain(); 
        }
    }
}
