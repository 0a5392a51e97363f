-- Schema of newhubs: the tables and columns that Program.Do()'s SQL and IndexDefinition use.
CREATE TABLE IF NOT EXISTS region (
  id INT PRIMARY KEY,
  name VARCHAR(255),
  abbreviated VARCHAR(16)
);

CREATE TABLE IF NOT EXISTS region_zip (
  id INT PRIMARY KEY,
  zip VARCHAR(16)
);

CREATE TABLE IF NOT EXISTS listing_type (
  id INT PRIMARY KEY,
  name VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS agent (
  id INT PRIMARY KEY,
  original_name VARCHAR(255),
  address VARCHAR(255),
  phone VARCHAR(64),
  phone_office VARCHAR(64),
  phone_fax VARCHAR(64),
  email VARCHAR(255),
  summary TEXT,
  url VARCHAR(255),
  donotdisplay TINYINT,
  comments TEXT,
  image VARCHAR(255),
  points INT
);

CREATE TABLE IF NOT EXISTS office (
  id INT PRIMARY KEY,
  original_name VARCHAR(255),
  phone VARCHAR(64),
  phone_fax VARCHAR(64),
  url VARCHAR(255),
  slogan VARCHAR(255),
  address_normalized VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS listing (
  id INT PRIMARY KEY,
  active TINYINT NOT NULL DEFAULT 1,
  region_state_id INT,
  region_zip_id INT,
  region_city_id INT,
  region_neighborhood_id INT,
  region_id INT,
  listing_type_id INT,
  listing_type_parent_id INT,
  listing_agent_primary_id INT,
  listing_agent_1_id INT,
  listing_office_primary_id INT,
  listing_office_1_id INT,
  mls_id VARCHAR(64),
  address VARCHAR(255),
  address_normalized VARCHAR(255),
  price VARCHAR(64),
  beds VARCHAR(16),
  baths VARCHAR(16),
  square_feet VARCHAR(16),
  year_built VARCHAR(16),
  latitude VARCHAR(32),
  longitude VARCHAR(32),
  updated DATETIME,
  display_on_web TINYINT,
  county VARCHAR(255),
  subdivision VARCHAR(255),
  school_district VARCHAR(255),
  area VARCHAR(255)
);
