-- RightPairs schema (T-SQL). The analysis database uses agent, pairs, job and result;
-- the price database uses inst and quote. Both sets may live in one database.
create table agent (
    agentid int identity(1,1) primary key,
    agentmachine nvarchar(100) not null,
    agentstarttime datetime not null,
    agentlastactive datetime not null,
    agentisactive bit not null default 1
);

create table pairs (
    pairid int identity(1,1) primary key,
    inst1 nvarchar(50) not null,
    inst2 nvarchar(50) not null,
    isactive bit not null default 1,
    lastcalc datetime not null default '1/1/1900',
    constraint uq_pairs unique (inst1, inst2)
);

create table job (
    jobid int identity(1,1) primary key,
    pairid int not null,
    measureid int not null,
    valuetypeid int not null,
    duplicateaction char(1) not null,
    startdate datetime not null,
    enddate datetime not null,
    nod1 int not null,
    nod2 int not null,
    increment int not null,
    agentid int null,
    taskid int null,
    calctime datetime null,
    finishtime datetime null
);

create table result (
    resultdate datetime not null,
    resultpairid int not null,
    resultmeasureid int not null,
    resultvaluetypeid int not null,
    resultdays int not null,
    resultvalue float not null,
    resultdatapoints int not null,
    constraint pk_result primary key (resultdate, resultpairid, resultmeasureid, resultvaluetypeid, resultdays)
);

create table inst (
    instcode nvarchar(50) not null primary key,
    instname nvarchar(200) not null
);

create table quote (
    code nvarchar(50) not null,
    date datetime not null,
    value float not null,
    constraint pk_quote primary key (code, date)
);
