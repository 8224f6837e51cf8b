-- Stand-in for the SSM 1.60 System Manager database (CMS_DB_BRANDNEW): only the tables and
-- columns that ExportTool reads, and that the SSM 2.00 import functions read back from the
-- dumped copies, typed as those functions declare them. No rows: users and tests bring their own.

create table ssm_system (
    guid text primary key,
    parent_guid text,
    deleted boolean
);

create table ssm_domain (
    guid text primary key,
    system_guid text,
    deleted boolean
);

create table ssm_server (
    guid text primary key,
    name text,
    type bigint,
    tcp text,
    deleted boolean
);

create table ssm_component (
    guid text primary key,
    capability bigint,
    create_date date,
    deleted boolean,
    description text,
    extension boolean,
    name text,
    name2 text,
    oid text,
    parent_guid text,
    recorder_type bigint,
    type bigint,
    update_date date,
    peer_address text,
    id text,
    password text,
    address_type bigint,
    dev_protocol_type bigint,
    mac_address text,
    med_protocol_type bigint,
    model_name text,
    model_type text,
    vendor_name text,
    version text,
    ddnsid text,
    http text,
    https text,
    rtsp text,
    tcp text,
    wan text,
    http_port bigint,
    https_port bigint,
    rtsp_port bigint,
    tcp_port bigint,
    wan_port bigint,
    configurable boolean,
    disable boolean,
    external_id text,
    password1 text,
    password2 text,
    password3 text,
    ordering bigint,
    active_monitor_cnt bigint,
    column_count bigint,
    cuda_decoder_cap boolean,
    cuda_decoder_channel bigint,
    decoder_type bigint,
    displayosd bigint,
    last_wall_mode_guid text,
    last_wall_mode_type bigint,
    license_channel bigint,
    low_count bigint,
    map_tile_size bigint,
    max_monitor_cnt bigint,
    max_port_cnt bigint,
    osd_icon_size bigint,
    osd_text_size bigint,
    pc_spec text,
    tile_pattern_cap bigint,
    use_cuda_decoder boolean,
    useiframe bigint,
    use_low_resolution bigint,
    user_group_guid text,
    video_buffer bigint,
    wall_osd_flag text,
    wall_pattern text,
    wall_type bigint,
    bias bigint,
    end_dst text,
    gmt bigint,
    start_dst text,
    use_dst boolean,
    user_authority_key text,
    create_time bigint
);

create table ssm_channel (
    guid text primary key,
    capability bigint,
    create_date date,
    deleted boolean,
    description text,
    extension boolean,
    name text,
    name2 text,
    oid text,
    parent_guid text,
    type bigint,
    update_date date,
    peer_address text,
    id text,
    password text,
    address_type bigint,
    dev_protocol_type bigint,
    mac_address text,
    med_protocol_type bigint,
    model_name text,
    model_type text,
    vendor_name text,
    version text,
    ddnsid text,
    http text,
    https text,
    rtsp text,
    tcp text,
    wan text,
    http_port bigint,
    https_port bigint,
    rtsp_port bigint,
    tcp_port bigint,
    wan_port bigint,
    sub_type bigint,
    high bigint,
    medium bigint,
    low bigint,
    record bigint,
    video_on boolean,
    audio_on boolean,
    covert boolean,
    create_time bigint,
    disable boolean,
    external_id text,
    ordering bigint,
    angle float,
    frame_rate bigint,
    install_type bigint,
    lens_type bigint,
    mask_list text,
    media_protocol bigint,
    parent_type bigint,
    profile_type bigint,
    ptz_cap bigint,
    relay_type bigint,
    short_cut text,
    activated boolean,
    decoder_guid text,
    decoder_monitor_index bigint,
    monitor_source_type bigint,
    source_index bigint,
    source_name text,
    wall_monitor_index bigint
);

create table ssm_site_channel_mapping (
    channel_guid text,
    site_guid text
);

create table ssm_usergroup (
    guid text primary key,
    authority_level bigint,
    create_date date,
    create_time bigint,
    description text,
    group_type bigint,
    name text,
    permission bigint,
    type bigint,
    update_date date,
    deleted boolean
);

create table ssm_usergroup_channel_mapping (
    channel_guid text,
    user_group_guid text
);

create table ssm_user (
    guid text primary key,
    parent_guid text,
    create_date date,
    description text,
    name text,
    permission bigint,
    type bigint,
    update_date date,
    address text,
    email text,
    locked_time bigint,
    password text,
    password_miss_count bigint,
    password_update_time bigint,
    phone text,
    user_name text,
    user_type bigint,
    deleted boolean
);

create table ssm_site (
    guid text primary key,
    parent_site_guid text,
    create_date date,
    create_time bigint,
    description text,
    name text,
    type bigint,
    update_date date,
    angle float,
    distance float,
    top boolean,
    deleted boolean
);

create table ssm_layout (
    guid text primary key,
    parent_guid text,
    create_date date,
    create_time bigint,
    description text,
    name text,
    type bigint,
    update_date date,
    layout_type bigint,
    owner_ship text,
    pattern_id bigint,
    screen_mode bigint,
    user_guid text
);

create table ssm_layout_channel (
    channel_guid text,
    layout_guid text,
    profile int,
    index int
);

create table ssm_usergroup_layout_mapping (
    user_group_guid text,
    layout_guid text
);

create table ssm_rule (
    rule_id text primary key,
    action_level int,
    description text,
    duration int,
    filtering int,
    is_enable boolean,
    name text,
    recovery_time int,
    rule_type int,
    schedule_guid text
);

create table ssm_rule_event (
    rule_id text,
    source text,
    source_parent text,
    type bigint
);

create table ssm_rule_action (
    rule_id text,
    action int,
    actuator_type int,
    parameter text,
    target text,
    target_parent text
);
