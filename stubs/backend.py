#!/usr/bin/env python3
"""Stand-in for the maker's backend server (authUrl, autoSyncAuthUrl, manual-sync auth, QueueManagementApiUrl,
configUrl, auditUrl). Data-driven: clients.json and config.json in $S3SYNC_BACKEND_DATA (default backend-data/
beside this file), read on each request. Queues are created in the SQS at AWS_ENDPOINT_URL (moto) for real.
Listens on 127.0.0.1:$S3SYNC_BACKEND_PORT (default 5080)."""
import json
import os
import re
from datetime import datetime, timezone
from pathlib import Path

import boto3
from flask import Flask, jsonify, request

app = Flask(__name__)
CORE = ("MaxDownloadSize", "ImageOnly", "IgnoreSize", "IgnoreTimestamp", "ManualSyncEnabled",
        "NetworkRetryEnabled", "NetworkRetryAttempts", "NetworkRetryDelaySeconds")
CORE_DEFAULTS = {"MaxDownloadSize": 1000, "ImageOnly": False, "IgnoreSize": False, "IgnoreTimestamp": False,
                 "ManualSyncEnabled": True, "NetworkRetryEnabled": True, "NetworkRetryAttempts": 3,
                 "NetworkRetryDelaySeconds": 5}


def data_dir():
    return Path(os.environ.get("S3SYNC_BACKEND_DATA") or Path(__file__).resolve().parent / "backend-data")


def load(name):
    with open(data_dir() / name, encoding="utf-8") as f:
        return json.load(f)


def field(obj, name):
    """Case-insensitive lookup, as the service's own readers are."""
    if isinstance(obj, dict):
        for k, v in obj.items():
            if k.lower() == name.lower():
                return v
    return None


def find_client(client_id, secret):
    for c in load("clients.json"):
        if client_id and c.get("clientId") == client_id and c.get("clientSecret") == secret:
            return c
    return None


def refused(status, message):
    return jsonify({"Message": message}), status


def client_from_body():
    body = request.get_json(silent=True, force=True)
    return find_client(field(body, "ClientId"), field(body, "ClientSecret"))


def core(c):
    s = c.get("settings", {})
    return {k: s.get(k, CORE_DEFAULTS[k]) for k in CORE}


@app.get("/health")
def health():
    return jsonify({"status": "ok"})


@app.post("/auth")
def auth():
    c = client_from_body()
    if not c:
        return refused(401, "Invalid client id or secret")
    settings = {k: v for k, v in c.get("settings", {}).items() if k != "AutoSync"}
    return jsonify({**core(c), **settings, "ClientId": c["clientId"]})


@app.post("/autosyncauth")
def auto_sync_auth():
    c = client_from_body()
    if not c:
        return refused(401, "Invalid client id or secret")
    auto = c.get("settings", {}).get("AutoSync", {})
    return jsonify({**core(c), "Enabled": auto.get("Enabled", False),
                    "DownloadAttempt": auto.get("DownloadAttempt", 10), "IntervalMinutes": auto.get("IntervalMinutes", 60)})


@app.post("/manualsyncauth")
def manual_sync_auth():
    c = client_from_body()
    if not c or not core(c)["ManualSyncEnabled"]:
        return refused(406, "Not Authorized")
    return jsonify({**core(c), "Enabled": True})


@app.post("/queue/<customer_id>")
def queue(customer_id):
    c = client_from_body()
    if not c:
        return refused(401, "Invalid client id or secret")
    name = f"s3sync-{customer_id}"
    if not re.fullmatch(r"[A-Za-z0-9_-]{1,80}", name):
        return refused(400, "Invalid customer id")
    sqs = boto3.client("sqs", endpoint_url=os.environ.get("AWS_ENDPOINT_URL"),
                       region_name=os.environ.get("AWS_REGION", "us-east-1"))
    try:
        url, is_new = sqs.get_queue_url(QueueName=name)["QueueUrl"], False
    except sqs.exceptions.QueueDoesNotExist:
        url, is_new = sqs.create_queue(QueueName=name)["QueueUrl"], True
    arn = sqs.get_queue_attributes(QueueUrl=url, AttributeNames=["QueueArn"])["Attributes"]["QueueArn"]
    return jsonify({"isNewQueue": is_new, "queueUrl": url, "queueArn": arn,
                    "bucketName": c.get("settings", {}).get("BucketName", "")})


@app.get("/config")
def config():
    if not find_client(request.headers.get("X-Client-Id"), request.headers.get("X-Client-Secret")):
        return refused(401, "Invalid client id or secret")
    return jsonify(load("config.json"))


@app.post("/audit")
def audit():
    body = request.get_json(silent=True, force=True)
    files = field(body, "Files")
    if not isinstance(files, list) or not all(isinstance(f, dict) and field(f, "FilePath") for f in files):
        return refused(400, "Expected an S3Audit: {ClientId, BucketName, Workstation, Files: [{FilePath, FileSize, Event}]}")
    if not any(c.get("clientId") == field(body, "ClientId") for c in load("clients.json")):
        return refused(401, "Unknown client id")
    path = Path(os.environ.get("S3SYNC_AUDIT_FILE") or data_dir() / "audits.jsonl")
    line = {"ReceivedAt": datetime.now(timezone.utc).isoformat(), **body}
    with open(path, "a", encoding="utf-8") as f:
        f.write(json.dumps(line) + "\n")
    return jsonify({"Message": "stored", "Files": len(files)})


if __name__ == "__main__":
    app.run(host="127.0.0.1", port=int(os.environ.get("S3SYNC_BACKEND_PORT", "5080")))
