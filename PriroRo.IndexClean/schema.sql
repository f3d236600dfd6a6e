-- Database of PriroRo.IndexClean: only the columns its SQL reads and writes.
CREATE DATABASE IF NOT EXISTS priroro2v5 CHARACTER SET utf8mb4;
USE priroro2v5;

CREATE TABLE IF NOT EXISTS dms_file (
  file_id BIGINT NOT NULL PRIMARY KEY,
  file_isDeleted TINYINT NOT NULL DEFAULT 0,
  file_indexState INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dms_folder (
  folder_id BIGINT NOT NULL PRIMARY KEY,
  folder_code VARCHAR(255),
  folder_name VARCHAR(255),
  folder_parentFolderId BIGINT NOT NULL DEFAULT 0,
  folder_createOperator BIGINT NOT NULL DEFAULT 0,
  folder_modifyOperator BIGINT NOT NULL DEFAULT 0,
  folder_createTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  folder_modifyTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  folder_path VARCHAR(1024),
  folder_type BIGINT NOT NULL DEFAULT 0,
  folder_size BIGINT NOT NULL DEFAULT 0,
  folder_remark VARCHAR(1024),
  folder_isDeleted TINYINT NOT NULL DEFAULT 0,
  folder_createOperatorName VARCHAR(255),
  folder_modifyOperatorName VARCHAR(255)
);
