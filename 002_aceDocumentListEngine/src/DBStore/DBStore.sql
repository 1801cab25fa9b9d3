-- Schema of the document content store (ace.DBStore.Engine) on PostgreSQL.
-- DocumentStore applies it once per connection string when the store is first used; every
-- statement may run again on a database that already holds the tables.

-- One row per stored document. external_id is what the CRM record keeps in ace_externalid,
-- crm_id the id of that ace_document record.
CREATE TABLE IF NOT EXISTS ace_dbstore_document (
    external_id text PRIMARY KEY,
    crm_id uuid NOT NULL,
    created_on timestamptz NOT NULL DEFAULT now()
);

-- The versions of a document, numbered from 1; the highest number is the current content and
-- the only version that may be replaced. properties holds the version's properties as JSON.
CREATE TABLE IF NOT EXISTS ace_dbstore_version (
    external_id text NOT NULL REFERENCES ace_dbstore_document (external_id) ON DELETE CASCADE,
    version_number integer NOT NULL,
    name text,
    content bytea,
    properties text NOT NULL DEFAULT '{}',
    modified_on timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (external_id, version_number)
);

-- The names properties are kept under (NamedProperties), one spelling per name regardless of case.
CREATE TABLE IF NOT EXISTS ace_dbstore_propertyname (
    name text NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ace_dbstore_propertyname_name ON ace_dbstore_propertyname (lower(name));
