/*
 * Builds the starting SQLite schema for the TrailDb context. Up creates twenty tables keyed by
 * string ids, with one pair of foreign keys and a set of plain and unique indexes, and Down drops
 * those same twenty tables. In each CreateTable call, the properties of an anonymous object map to
 * snake_case column names. The constraint lambdas refer to those properties, while CreateIndex
 * refers to the database column names. category_type_row is created after category_row and
 * record_type_row, because its foreign keys point at them, and Down drops it before either of
 * them.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Trail.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TrailDb))]
    [Migration("20261126061447_Baseline")]
    public partial class Baseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column except icon_url is NOT NULL, so an insert must supply code, label,
            // owner_kind and slug. The type strings are SQLite storage classes. SQLite does not
            // enforce a declared maxLength on TEXT, so the database itself accepts longer strings
            // than the 128, 256 or 1024 limits given here.
            migrationBuilder.CreateTable(
                name: "category_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    code = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ownerkind = table.Column<string>(name: "owner_kind", type: "TEXT", maxLength: 64, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    iconurl = table.Column<string>(name: "icon_url", type: "TEXT", maxLength: 1024, nullable: true)
                },
                constraints: table =>
                {
                    // The lambda parameter x is the anonymous column object above, so x.id names
                    // its property. For columns declared with name:, such as ownerkind, the
                    // property name and the real column name (owner_kind) differ, and only the
                    // column name reaches the database.
                    table.PrimaryKey("pk_category_row", x => x.id);
                });

            // decision_quorum, minimum_quorum and voting_window are doubles stored as REAL.
            // emergency_multiplier_on is a bool kept in an INTEGER column as 0 or 1. policy_code
            // is made unique by an index created further down, not by this table definition.
            migrationBuilder.CreateTable(
                name: "governance_policy_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    decisionquorum = table.Column<double>(name: "decision_quorum", type: "REAL", nullable: false),
                    emergencymultiplieron = table.Column<bool>(name: "emergency_multiplier_on", type: "INTEGER", nullable: false),
                    minimumquorum = table.Column<double>(name: "minimum_quorum", type: "REAL", nullable: false),
                    ownerkind = table.Column<string>(name: "owner_kind", type: "TEXT", maxLength: 64, nullable: false),
                    policycode = table.Column<string>(name: "policy_code", type: "TEXT", maxLength: 128, nullable: false),
                    votingwindow = table.Column<double>(name: "voting_window", type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_governance_policy_row", x => x.id);
                });

            // capacity is the only nullable column, so a district can be stored without one.
            // metadata_json is required and has no default, so an insert must supply some text
            // even when there is no metadata. jurisdiction_id and region_id carry no foreign key,
            // so the database does not check that the referenced rows exist.
            migrationBuilder.CreateTable(
                name: "jurisdiction_district_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    capacity = table.Column<int>(type: "INTEGER", nullable: true),
                    jurisdictionid = table.Column<string>(name: "jurisdiction_id", type: "TEXT", maxLength: 128, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    metadatajson = table.Column<string>(name: "metadata_json", type: "TEXT", maxLength: 4000, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    districttype = table.Column<string>(name: "district_type", type: "TEXT", maxLength: 64, nullable: false),
                    regionid = table.Column<string>(name: "region_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_jurisdiction_district_row", x => x.id);
                });

            // code, label and slug are all required. code gets a unique index below, so two
            // jurisdictions cannot share a code, while slug has no index.
            migrationBuilder.CreateTable(
                name: "jurisdictions",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    code = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_jurisdictions", x => x.id);
                });

            // created_utc is a DateTime kept in a TEXT column, so its index sorts by that stored
            // text. All six id columns are required. actor_id gets a unique index, so each actor
            // can hold at most one profile. The location and religion_instance_id columns are
            // indexed for lookup but carry no foreign keys.
            migrationBuilder.CreateTable(
                name: "onboarding_profile_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    displayname = table.Column<string>(name: "display_name", type: "TEXT", maxLength: 128, nullable: false),
                    enrollmentavailable = table.Column<bool>(name: "enrollment_available", type: "INTEGER", nullable: false),
                    fulllegalname = table.Column<string>(name: "full_legal_name", type: "TEXT", maxLength: 256, nullable: false),
                    registeredcitizen = table.Column<bool>(name: "registered_citizen", type: "INTEGER", nullable: false),
                    actorid = table.Column<string>(name: "actor_id", type: "TEXT", maxLength: 128, nullable: false),
                    districtid = table.Column<string>(name: "district_id", type: "TEXT", maxLength: 128, nullable: false),
                    jurisdictionid = table.Column<string>(name: "jurisdiction_id", type: "TEXT", maxLength: 128, nullable: false),
                    regionid = table.Column<string>(name: "region_id", type: "TEXT", maxLength: 128, nullable: false),
                    religioninstanceid = table.Column<string>(name: "religion_instance_id", type: "TEXT", maxLength: 128, nullable: false),
                    townid = table.Column<string>(name: "town_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_onboarding_profile_row", x => x.id);
                });

            // answered_utc and answer_note are nullable, so a request that has not been answered
            // leaves both empty. The title, body, status, creator and creation time are always
            // required.
            migrationBuilder.CreateTable(
                name: "prayer_request_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    answeredutc = table.Column<DateTime>(name: "answered_utc", type: "TEXT", nullable: true),
                    answernote = table.Column<string>(name: "answer_note", type: "TEXT", maxLength: 4000, nullable: true),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    requestbody = table.Column<string>(name: "request_body", type: "TEXT", maxLength: 4000, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    requestedbyactorid = table.Column<string>(name: "requested_by_actor_id", type: "TEXT", maxLength: 128, nullable: false),
                    requesttitle = table.Column<string>(name: "request_title", type: "TEXT", maxLength: 512, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_prayer_request_row", x => x.id);
                });

            // This table has no id column. request_id is the primary key, so there is at most one
            // tally row per request, and a second insert for the same request fails.
            // last_praying_utc is nullable, so a tally can exist with no recorded time.
            migrationBuilder.CreateTable(
                name: "prayer_tallies_row",
                columns: table => new
                {
                    requestid = table.Column<string>(name: "request_id", type: "TEXT", maxLength: 128, nullable: false),
                    lastprayingutc = table.Column<DateTime>(name: "last_praying_utc", type: "TEXT", nullable: true),
                    totalprayers = table.Column<int>(name: "total_prayers", type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // requestid is the property name; the key is built on the database column
                    // request_id.
                    table.PrimaryKey("pk_prayer_tallies_row", x => x.requestid);
                });

            // Rows are keyed by their own id rather than by request_id, so one request can have
            // several visibility rows. Below, only created_utc is indexed on this table.
            migrationBuilder.CreateTable(
                name: "prayer_visibility_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    rationale = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    requestid = table.Column<string>(name: "request_id", type: "TEXT", maxLength: 128, nullable: false),
                    setbyactorid = table.Column<string>(name: "set_by_actor_id", type: "TEXT", maxLength: 128, nullable: false),
                    visibility = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_prayer_visibility_row", x => x.id);
                });

            // Each witness row has its own id, so a request can have many witnesses.
            // consents_sensitive_cover is a required bool stored as INTEGER 0 or 1, and no index
            // is created on this table beyond the primary key.
            migrationBuilder.CreateTable(
                name: "prayer_witnesses",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    consentsensitivecover = table.Column<bool>(name: "consents_sensitive_cover", type: "INTEGER", nullable: false),
                    joinedutc = table.Column<DateTime>(name: "joined_utc", type: "TEXT", nullable: false),
                    requestid = table.Column<string>(name: "request_id", type: "TEXT", maxLength: 128, nullable: false),
                    witnessactorid = table.Column<string>(name: "witness_actor_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_prayer_witnesses", x => x.id);
                });

            // This table has the same shape as category_row without icon_url. Its ids are the
            // targets of category_type_row.record_type_id, and its code is unique through an index
            // below.
            migrationBuilder.CreateTable(
                name: "record_type_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    code = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ownerkind = table.Column<string>(name: "owner_kind", type: "TEXT", maxLength: 64, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_record_type_row", x => x.id);
                });

            // This table uses name rather than label, and territory allows up to 256 characters.
            // Several other tables carry a region_id, but none of them declares a foreign key to
            // this table.
            migrationBuilder.CreateTable(
                name: "region_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    territory = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_region_row", x => x.id);
                });

            // All ten columns are required. Below, the location ids, religion_type_id,
            // startup_by_person_id and created_utc each get their own single-column index.
            migrationBuilder.CreateTable(
                name: "religion_instance_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    districtid = table.Column<string>(name: "district_id", type: "TEXT", maxLength: 128, nullable: false),
                    jurisdictionid = table.Column<string>(name: "jurisdiction_id", type: "TEXT", maxLength: 128, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    townid = table.Column<string>(name: "town_id", type: "TEXT", maxLength: 128, nullable: false),
                    regionid = table.Column<string>(name: "region_id", type: "TEXT", maxLength: 128, nullable: false),
                    religiontypeid = table.Column<string>(name: "religion_type_id", type: "TEXT", maxLength: 128, nullable: false),
                    startupbypersonid = table.Column<string>(name: "startup_by_person_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_religion_instance_row", x => x.id);
                });

            // This table has the same four-column shape as jurisdictions, and code gets a unique
            // index below.
            migrationBuilder.CreateTable(
                name: "roles",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    code = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_roles", x => x.id);
                });

            // All location ids are required. Below, each location id gets its own index, as does
            // created_utc.
            migrationBuilder.CreateTable(
                name: "sacred_place_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    districtid = table.Column<string>(name: "district_id", type: "TEXT", maxLength: 128, nullable: false),
                    jurisdictionid = table.Column<string>(name: "jurisdiction_id", type: "TEXT", maxLength: 128, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    slug = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    townid = table.Column<string>(name: "town_id", type: "TEXT", maxLength: 128, nullable: false),
                    regionid = table.Column<string>(name: "region_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sacred_place_row", x => x.id);
                });

            // The two *_codes_json columns are nullable text of up to 4000 characters. The
            // database stores them as plain text and does not parse them. category_id and owner_id
            // carry no foreign key. owner_id is indexed only together with owner_kind, and
            // owner_kind is listed first in that index.
            migrationBuilder.CreateTable(
                name: "service_record_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    jurisdictionid = table.Column<string>(name: "jurisdiction_id", type: "TEXT", maxLength: 128, nullable: false),
                    ownerkind = table.Column<string>(name: "owner_kind", type: "TEXT", maxLength: 64, nullable: false),
                    recordtypecodesjson = table.Column<string>(name: "record_type_codes_json", type: "TEXT", maxLength: 4000, nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    workgrouptypecodesjson = table.Column<string>(name: "work_group_type_codes_json", type: "TEXT", maxLength: 4000, nullable: true),
                    actorid = table.Column<string>(name: "actor_id", type: "TEXT", maxLength: 128, nullable: false),
                    categoryid = table.Column<string>(name: "category_id", type: "TEXT", maxLength: 128, nullable: false),
                    districtid = table.Column<string>(name: "district_id", type: "TEXT", maxLength: 128, nullable: false),
                    ownerid = table.Column<string>(name: "owner_id", type: "TEXT", maxLength: 128, nullable: false),
                    townid = table.Column<string>(name: "town_id", type: "TEXT", maxLength: 128, nullable: false),
                    regionid = table.Column<string>(name: "region_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_service_record_row", x => x.id);
                });

            // The reviewed item is identified by service_id together with service_kind, with no
            // foreign key. rationale is optional, and validated_by_actor_id is required.
            migrationBuilder.CreateTable(
                name: "service_review_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    createdutc = table.Column<DateTime>(name: "created_utc", type: "TEXT", nullable: false),
                    rationale = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    serviceid = table.Column<string>(name: "service_id", type: "TEXT", maxLength: 128, nullable: false),
                    servicekind = table.Column<string>(name: "service_kind", type: "TEXT", maxLength: 64, nullable: false),
                    validatedbyactorid = table.Column<string>(name: "validated_by_actor_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_service_review_row", x => x.id);
                });

            // What was voted on is identified by subject_id plus subject_kind. choice is free text
            // of up to 256 characters. A unique index below limits each voter to one row per
            // subject.
            migrationBuilder.CreateTable(
                name: "vote_cast_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    castutc = table.Column<DateTime>(name: "cast_utc", type: "TEXT", nullable: false),
                    choice = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    subjectid = table.Column<string>(name: "subject_id", type: "TEXT", maxLength: 128, nullable: false),
                    subjectkind = table.Column<string>(name: "subject_kind", type: "TEXT", maxLength: 64, nullable: false),
                    voteractorid = table.Column<string>(name: "voter_actor_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_vote_cast_row", x => x.id);
                });

            // status is kept on the row itself. The unique index on (work_group_id,
            // worker_person_id) below means a person has exactly one row per group whatever its
            // status, so a later change for the same person and group has to update that row
            // rather than insert another.
            migrationBuilder.CreateTable(
                name: "work_group_membership_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    joinedutc = table.Column<DateTime>(name: "joined_utc", type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    workgroupid = table.Column<string>(name: "work_group_id", type: "TEXT", maxLength: 128, nullable: false),
                    workerpersonid = table.Column<string>(name: "worker_person_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_work_group_membership_row", x => x.id);
                });

            // The property actednutc exists only inside this call; the database column is
            // acted_utc. result is required text of up to 64 characters, and rationale is
            // optional.
            migrationBuilder.CreateTable(
                name: "witness_attestations",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    actednutc = table.Column<DateTime>(name: "acted_utc", type: "TEXT", nullable: false),
                    rationale = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    result = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    sessionid = table.Column<string>(name: "session_id", type: "TEXT", maxLength: 128, nullable: false),
                    witnessactorid = table.Column<string>(name: "witness_actor_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_witness_attestations", x => x.id);
                });

            // This table is created after category_row and record_type_row, the two tables its
            // foreign keys reference. Down drops it before either of them.
            migrationBuilder.CreateTable(
                name: "category_type_row",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    categoryid = table.Column<string>(name: "category_id", type: "TEXT", maxLength: 128, nullable: false),
                    recordtypeid = table.Column<string>(name: "record_type_id", type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    // Each row links one category to one record type under its own surrogate id.
                    table.PrimaryKey("pk_category_type_row", x => x.id);
                    // Restrict means that deleting a category_row still referenced here is
                    // rejected instead of cascading. The link rows must be removed first.
                    table.ForeignKey(
                        name: "fk_category_type_row_category_row_category_id",
                        column: x => x.categoryid,
                        principalTable: "category_row",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // The same rule applies to record types: a record_type_row referenced by a
                    // link row cannot be deleted while that link exists.
                    table.ForeignKey(
                        name: "fk_category_type_row_record_type_row_record_type_id",
                        column: x => x.recordtypeid,
                        principalTable: "record_type_row",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A given category and record type can be linked only once. For example, inserting
            // (c1, r1) a second time fails, while (c1, r2) succeeds. Because category_id leads
            // this index, lookups by category_id alone can use it.
            migrationBuilder.CreateIndex(
                name: "ix_category_type_row_category_id_record_type_id",
                table: "category_type_row",
                columns: new[] { "category_id", "record_type_id" },
                unique: true);

            // record_type_id is the second column of the composite index above, so lookups by
            // record type alone need this separate index.
            migrationBuilder.CreateIndex(
                name: "ix_category_type_row_record_type_id",
                table: "category_type_row",
                column: "record_type_id");

            // At most one policy exists per policy_code, so a lookup by code returns zero or one
            // row.
            migrationBuilder.CreateIndex(
                name: "ix_governance_policy_row_policy_code",
                table: "governance_policy_row",
                column: "policy_code",
                unique: true);

            // This non-unique index lets districts be listed by jurisdiction.
            migrationBuilder.CreateIndex(
                name: "ix_jurisdiction_district_row_jurisdiction_id",
                table: "jurisdiction_district_row",
                column: "jurisdiction_id");

            // A second jurisdiction with an existing code violates this index.
            migrationBuilder.CreateIndex(
                name: "ix_jurisdictions_code",
                table: "jurisdictions",
                column: "code",
                unique: true);

            // This enforces one profile per actor: a second insert with the same actor_id fails.
            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_actor_id",
                table: "onboarding_profile_row",
                column: "actor_id",
                unique: true);

            // This supports ordering and range filtering of profiles by creation time, compared as
            // stored text.
            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_created_utc",
                table: "onboarding_profile_row",
                column: "created_utc");

            // This index and the location and religion instance indexes after it each cover a
            // single column. A filter on one of them can use its index, but no composite index
            // spans them.
            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_district_id",
                table: "onboarding_profile_row",
                column: "district_id");

            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_jurisdiction_id",
                table: "onboarding_profile_row",
                column: "jurisdiction_id");

            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_region_id",
                table: "onboarding_profile_row",
                column: "region_id");

            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_religion_instance_id",
                table: "onboarding_profile_row",
                column: "religion_instance_id");

            migrationBuilder.CreateIndex(
                name: "ix_onboarding_profile_row_town_id",
                table: "onboarding_profile_row",
                column: "town_id");

            // This index supports filtering requests by status alone.
            migrationBuilder.CreateIndex(
                name: "ix_prayer_request_row_status",
                table: "prayer_request_row",
                column: "status");

            // For a query such as status = 'x' ordered by created_utc, this index returns matching
            // rows already in creation order. status leads the index, so a status-only filter can
            // also use it.
            migrationBuilder.CreateIndex(
                name: "ix_prayer_request_row_status_created_utc",
                table: "prayer_request_row",
                columns: new[] { "status", "created_utc" });

            // Visibility rows are indexed only by creation time; lookups by request_id have no
            // index.
            migrationBuilder.CreateIndex(
                name: "ix_prayer_visibility_row_created_utc",
                table: "prayer_visibility_row",
                column: "created_utc");

            // Record type codes are unique, but category_type_row refers to record types by id,
            // not by code.
            migrationBuilder.CreateIndex(
                name: "ix_record_type_row_code",
                table: "record_type_row",
                column: "code",
                unique: true);

            // Creation-time index for religion instances; the single-column indexes that follow
            // cover each location and reference id in turn.
            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_created_utc",
                table: "religion_instance_row",
                column: "created_utc");

            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_district_id",
                table: "religion_instance_row",
                column: "district_id");

            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_jurisdiction_id",
                table: "religion_instance_row",
                column: "jurisdiction_id");

            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_region_id",
                table: "religion_instance_row",
                column: "region_id");

            // religion_type_id and startup_by_person_id are indexed like the location ids but,
            // like them, have no foreign key.
            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_religion_type_id",
                table: "religion_instance_row",
                column: "religion_type_id");

            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_startup_by_person_id",
                table: "religion_instance_row",
                column: "startup_by_person_id");

            migrationBuilder.CreateIndex(
                name: "ix_religion_instance_row_town_id",
                table: "religion_instance_row",
                column: "town_id");

            // Role codes are unique, so a lookup by code returns zero or one role.
            migrationBuilder.CreateIndex(
                name: "ix_roles_code",
                table: "roles",
                column: "code",
                unique: true);

            // Sacred places get the same set of indexes as religion instances, apart from the type
            // and founder columns.
            migrationBuilder.CreateIndex(
                name: "ix_sacred_place_row_created_utc",
                table: "sacred_place_row",
                column: "created_utc");

            migrationBuilder.CreateIndex(
                name: "ix_sacred_place_row_district_id",
                table: "sacred_place_row",
                column: "district_id");

            migrationBuilder.CreateIndex(
                name: "ix_sacred_place_row_jurisdiction_id",
                table: "sacred_place_row",
                column: "jurisdiction_id");

            migrationBuilder.CreateIndex(
                name: "ix_sacred_place_row_region_id",
                table: "sacred_place_row",
                column: "region_id");

            migrationBuilder.CreateIndex(
                name: "ix_sacred_place_row_town_id",
                table: "sacred_place_row",
                column: "town_id");

            // Service records are indexed by creation time and by each location id; category_id
            // and actor_id get no index.
            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_created_utc",
                table: "service_record_row",
                column: "created_utc");

            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_district_id",
                table: "service_record_row",
                column: "district_id");

            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_jurisdiction_id",
                table: "service_record_row",
                column: "jurisdiction_id");

            // This index serves a filter on owner_kind alone, which is also the leading column of
            // the composite index next.
            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_owner_kind",
                table: "service_record_row",
                column: "owner_kind");

            // For owner_kind = k and owner_id = o, this index finds that owner's records directly.
            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_owner_kind_owner_id",
                table: "service_record_row",
                columns: new[] { "owner_kind", "owner_id" });

            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_region_id",
                table: "service_record_row",
                column: "region_id");

            migrationBuilder.CreateIndex(
                name: "ix_service_record_row_town_id",
                table: "service_record_row",
                column: "town_id");

            // Reviews are indexed by creation time for ordering and range queries.
            migrationBuilder.CreateIndex(
                name: "ix_service_review_row_created_utc",
                table: "service_review_row",
                column: "created_utc");

            // This index covers service_id first and then service_kind. Because service_id leads,
            // a lookup by service_id alone can use it, but a lookup by service_kind alone cannot.
            migrationBuilder.CreateIndex(
                name: "ix_service_review_row_service_kind",
                table: "service_review_row",
                columns: new[] { "service_id", "service_kind" });

            // Votes on one subject are found by subject_id then subject_kind, without reference to
            // the voter.
            migrationBuilder.CreateIndex(
                name: "ix_vote_cast_row_subject_kind",
                table: "vote_cast_row",
                columns: new[] { "subject_id", "subject_kind" });

            // Each voter gets one vote per subject. For example, (s1, k, a1) inserted twice fails,
            // while (s1, k, a2) succeeds, so changing a vote means updating the existing row.
            migrationBuilder.CreateIndex(
                name: "ix_vote_cast_row_subject_kind_voter_actor_id",
                table: "vote_cast_row",
                columns: new[] { "subject_id", "subject_kind", "voter_actor_id" },
                unique: true);

            // voter_actor_id is the last column of the unique index above, so a voter's own votes
            // need this separate index.
            migrationBuilder.CreateIndex(
                name: "ix_vote_cast_row_voter_actor_id",
                table: "vote_cast_row",
                column: "voter_actor_id");

            // worker_person_id is the second column of the unique index next, so lookups by person
            // alone need this index.
            migrationBuilder.CreateIndex(
                name: "ix_work_group_membership_row_worker_person_id",
                table: "work_group_membership_row",
                column: "worker_person_id");

            // This index enforces one membership row per person per group, whatever that row's
            // status.
            migrationBuilder.CreateIndex(
                name: "ix_work_group_membership_row_work_group_id_worker_person_id",
                table: "work_group_membership_row",
                columns: new[] { "work_group_id", "worker_person_id" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping category_type_row first means no link row still references category_row or
            // record_type_row when those tables are dropped, so the Restrict foreign keys cannot
            // block their removal.
            migrationBuilder.DropTable(
                name: "category_type_row");

            // The remaining tables have no foreign keys between them, so their drop order does not
            // matter. Dropping a table also removes its indexes, which is why Down has no
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "category_row");

            migrationBuilder.DropTable(
                name: "governance_policy_row");

            migrationBuilder.DropTable(
                name: "jurisdiction_district_row");

            migrationBuilder.DropTable(
                name: "jurisdictions");

            // Dropping this table also removes the unique actor_id index, so rolling back and
            // reapplying starts with no profiles at all.
            migrationBuilder.DropTable(
                name: "onboarding_profile_row");

            migrationBuilder.DropTable(
                name: "prayer_request_row");

            migrationBuilder.DropTable(
                name: "prayer_tallies_row");

            migrationBuilder.DropTable(
                name: "prayer_visibility_row");

            migrationBuilder.DropTable(
                name: "prayer_witnesses");

            migrationBuilder.DropTable(
                name: "record_type_row");

            migrationBuilder.DropTable(
                name: "region_row");

            migrationBuilder.DropTable(
                name: "religion_instance_row");

            migrationBuilder.DropTable(
                name: "roles");

            migrationBuilder.DropTable(
                name: "sacred_place_row");

            migrationBuilder.DropTable(
                name: "service_record_row");

            migrationBuilder.DropTable(
                name: "service_review_row");

            migrationBuilder.DropTable(
                name: "vote_cast_row");

            migrationBuilder.DropTable(
                name: "work_group_membership_row");

            // After this call, every table created by Up has been dropped.
            migrationBuilder.DropTable(
                name: "witness_attestations");
        }
    }
}
