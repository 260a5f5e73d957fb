#!/usr/bin/env python3
"""Stand-in for AWS's S3 -> EventBridge -> SNS -> SQS chain (moto cannot wrap EventBridge events in SNS):
sends to the customer's queue, for one key, the message AWS would deliver: an SNS envelope whose "Message" is the
EventBridge S3 event as a JSON string. The key is URL-encoded as S3 events carry it (the service URL-decodes it).
Usage: send-s3-event.py QUEUE_URL BUCKET KEY [created|deleted]   (talks to AWS_ENDPOINT_URL, i.e. moto)"""
import json
import os
import sys
import uuid
from datetime import datetime, timezone
from urllib.parse import quote_plus

import boto3
from botocore.exceptions import ClientError


def main(queue_url, bucket, key, kind="created"):
    if kind not in ("created", "deleted"):
        sys.exit(__doc__)
    aws = dict(endpoint_url=os.environ.get("AWS_ENDPOINT_URL"), region_name=os.environ.get("AWS_REGION", "us-east-1"))
    now = datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    obj = {"key": quote_plus(key, safe="/"), "sequencer": uuid.uuid4().hex[:18].upper()}
    if kind == "created":
        try:
            head = boto3.client("s3", **aws).head_object(Bucket=bucket, Key=key)
        except ClientError as e:
            sys.exit(f"s3://{bucket}/{key}: {e}")
        obj.update(size=head["ContentLength"], etag=head["ETag"].strip('"'))
    event = {
        "version": "0", "id": str(uuid.uuid4()),
        "detail-type": "Object Created" if kind == "created" else "Object Deleted",
        "source": "aws.s3", "account": "123456789012", "time": now, "region": aws["region_name"],
        "resources": [f"arn:aws:s3:::{bucket}"],
        "detail": {"version": "0", "bucket": {"name": bucket}, "object": obj, "request-id": uuid.uuid4().hex[:16].upper(),
                   "requester": "123456789012", "reason": "PutObject" if kind == "created" else "DeleteObject"},
    }
    if kind == "deleted":
        event["detail"]["deletion-type"] = "Permanently Deleted"
    envelope = {
        "Type": "Notification", "MessageId": str(uuid.uuid4()),
        "TopicArn": f"arn:aws:sns:{aws['region_name']}:123456789012:s3sync-events",
        "Message": json.dumps(event), "Timestamp": now[:-1] + ".000Z",
        "SignatureVersion": "1", "Signature": "", "SigningCertURL": "", "UnsubscribeURL": "",
    }
    sent = boto3.client("sqs", **aws).send_message(QueueUrl=queue_url, MessageBody=json.dumps(envelope))
    print(f"sent {event['detail-type']} for s3://{bucket}/{key} to {queue_url} (MessageId {sent['MessageId']})")


if __name__ == "__main__":
    if len(sys.argv) not in (4, 5):
        sys.exit(__doc__)
    main(*sys.argv[1:])
