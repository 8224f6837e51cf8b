-- Stand-in for the SSM 2.00 database (SSM_v2.00.0): only the tables and columns that ImportTool's
-- checks and its migration functions write and read, typed from those statements, with the rows
-- of a fresh install: the root domain, this server, and the built-in administrator group and user.

create table ssm_domain (
    guid text primary key,
    parent_guid text,
    deleted boolean
);

create table ssm_local_server (
    guid text primary key
);

create table ssm_device_base_entity (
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
    fail_over bigint,
    sequence bigint,
    domain_guid text,
    entity_type bigint,
    revision bigint,
    replicated_date timestamp,
    device_id text,
    sub_type bigint,
    high bigint,
    medium bigint,
    low bigint,
    record bigint,
    video_on boolean,
    audio_on boolean,
    covert boolean,
    server_guid text,
    site_guid text
);

create table ssm_component (
    guid text primary key,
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
    user_authority_key text
);

create table ssm_channel (
    guid text primary key,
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

create table ssm_usergroup (
    guid text primary key,
    authority_level bigint,
    create_date date,
    sequence bigint,
    description text,
    group_type bigint,
    name text,
    permission bigint,
    type bigint,
    update_date date,
    deleted boolean,
    parent_guid text,
    entity_type bigint,
    revision bigint
);

create table ssm_user (
    guid text primary key,
    create_date date,
    description text,
    user_id text,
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
    name text,
    user_type bigint,
    deleted boolean,
    parent_guid text,
    entity_type bigint,
    revision bigint
);

create table ssm_site (
    guid text primary key,
    create_date date,
    description text,
    name text,
    type bigint,
    update_date date,
    domain_guid text,
    sequence bigint,
    angle float,
    distance float,
    top boolean,
    deleted boolean,
    parent_guid text,
    entity_type bigint,
    revision bigint
);

create table ssm_layout (
    guid text primary key,
    create_date date,
    description text,
    name text,
    type bigint,
    update_date date,
    sequence bigint,
    layout_type bigint,
    owner_ship text,
    screen_mode bigint,
    user_guid text,
    total_columns int,
    total_rows int,
    file_revision bigint,
    deleted boolean,
    parent_guid text,
    entity_type bigint,
    revision bigint
);

create table ssm_layout_tile_rect (
    ssm_layout_guid text,
    column_span int,
    coordinatex int,
    coordinatey int,
    row_span int
);

create table ssm_usergroup_channel (
    guid text primary key,
    deleted boolean,
    mapping_unit_type int,
    revision bigint,
    source_guid text,
    target_guid text,
    update_date timestamp
);

create table ssm_layout_channel (
    guid text primary key,
    index int,
    profile int,
    deleted boolean,
    mapping_unit_type int,
    revision bigint,
    source_guid text,
    target_guid text,
    update_date timestamp
);

create table ssm_usergroup_layout (
    guid text primary key,
    deleted boolean,
    mapping_unit_type int,
    revision bigint,
    source_guid text,
    target_guid text,
    update_date timestamp
);

create table ssm_rule (
    guid text primary key,
    action_level int,
    duration int,
    enable boolean,
    recovery_time int,
    rule_type int,
    schedule_guid text,
    create_date timestamp,
    deleted boolean,
    description text,
    entity_type bigint,
    name text,
    revision bigint,
    type bigint,
    update_date timestamp
);

create table ssm_rule_event (
    event_guid text primary key,
    source text,
    source_parent text,
    ssm_rule_guid text,
    event_types text,
    source_server_guid text
);

create table ssm_action (
    guid text primary key,
    action int,
    actuator_type int,
    parameter text,
    target text,
    target_parent text,
    parent_guid text,
    deleted boolean,
    entity_type bigint,
    create_date timestamp,
    revision bigint,
    update_date timestamp
);

insert into ssm_domain (guid, parent_guid, deleted) values ('2cd5a0b6-5d3e-4a4c-9c54-7d1f2f6a0001', '00000000-0000-0000-0000-000000000000', false);
insert into ssm_local_server (guid) values ('2cd5a0b6-5d3e-4a4c-9c54-7d1f2f6a0002');
insert into ssm_usergroup (guid, name, permission, deleted, parent_guid, entity_type, revision)
    values ('2cd5a0b6-5d3e-4a4c-9c54-7d1f2f6a0003', 'Administrator', 4294967295, false, '2cd5a0b6-5d3e-4a4c-9c54-7d1f2f6a0001', 2, 1);
insert into ssm_user (guid, user_id, name, deleted, parent_guid, entity_type, revision)
    values ('2cd5a0b6-5d3e-4a4c-9c54-7d1f2f6a0004', 'admin', 'Administrator', false, '2cd5a0b6-5d3e-4a4c-9c54-7d1f2f6a0003', 3, 1);
